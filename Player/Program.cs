// The start: does the player's part (the scene, its frames) and the controlling program's (vap_pipe).
using System.Diagnostics;
using System.IO.Pipes;
using UnityEngine;

// Builds a scene with VAP on the camera, a horizon, four named skyboxes and a ColorChanger cube.
// It then runs a frame about every 16 ms while a second thread turns console lines into vap_pipe
// commands and prints each reply with the scene's state. Frames stop once standard input ends.
var pipe = new NamedPipeServerStream("vap_pipe");
var main = new GameObject("Main Camera");
var cam = main.AddComponent<Camera>();
var vap = main.AddComponent<VAP>();
var horizon = vap.horizon = new GameObject("Horizon");
(vap.gridSkybox, vap.redSkybox, vap.greenSkybox, vap.blueSkybox) =
    (new() { name = "Grid" }, new() { name = "Red" }, new() { name = "Green" }, new() { name = "Blue" });
var cube = new GameObject("Cube");
var cubeRenderer = cube.AddComponent<Renderer>();
cube.AddComponent<ColorChanger>();

var done = false;
new Thread(() =>
{
    pipe.WaitForConnection();
    var reply = new byte[1];
    Task<int> read = Task.FromResult(0);
    for (string line; (line = Console.ReadLine()) != null;)
    {
        // An empty line has no command character to send.
        if (line == "") continue;
        // Unparsable text leaves angle at 0, so "r30" sends 30 and "r" sends 0.
        float.TryParse(line[1..], out var angle);
        pipe.Write([(byte)line[0], .. "rpy".Contains(line[0]) ? BitConverter.GetBytes(angle) : []]);
        // A read still pending after a timeout is kept, so at most one read is outstanding.
        if (read.IsCompleted) read = pipe.ReadAsync(reply, 0, 1);
        Console.WriteLine($"{(read.Wait(2000) ? "reply " + (char)reply[0] : "no reply")} | background {cam.backgroundColor}" +
            $" | clear {cam.clearFlags} | camera {cam.transform.rotation.eulerAngles} | skybox {RenderSettings.skybox?.name}" +
            $" | horizon {(horizon.activeSelf ? "shown" : "hidden")} {horizon.transform.rotation.eulerAngles} | cube {cubeRenderer.material.color}");
    }
    done = true;
}).Start();

for (var clock = Stopwatch.StartNew(); !done; Thread.Sleep(16))
{
    PlayerLoop.RunFrame((float)clock.Elapsed.TotalSeconds);
    clock.Restart();
}
