/*
 * Builds, once for all tests, a camera with VAP whose first frame runs before a pipe server named
 * vap_pipe waits for its client. Each test then drives scripts only through PlayerLoop.RunFrame
 * and checks the colors, angles and skybox they leave. The pipe, pending read and scene are static
 * and shared, so Command resets the scene before every send.
 */
using System.IO.Pipes;
using UnityEngine;
using Xunit;

/// <summary>The scripts' jobs, through the stand-in's player loop and a real vap_pipe.</summary>
public class ScriptTests
{
    static NamedPipeServerStream pipe;
    static bool started;
    static readonly byte[] reply = new byte[1];
    static Task<int> read = Task.FromResult(0);
    /// <summary>
    /// Declared above cam because static initializers run in textual order, and StartCamera needs
    /// horizon to exist already.
    /// </summary>
    static readonly GameObject horizon = new("Horizon");
    static readonly Camera cam = StartCamera();

    static Camera StartCamera()
    {
        var main = new GameObject("Main Camera");
        var vap = main.AddComponent<VAP>();
        (vap.horizon, vap.gridSkybox, vap.redSkybox, vap.greenSkybox, vap.blueSkybox) =
            (horizon, new() { name = "Grid" }, new() { name = "Red" }, new() { name = "Green" }, new() { name = "Blue" });
        var cam = main.AddComponent<Camera>();
        // The frame runs on a pool thread with a 5-second limit, so a Start that blocks fails
        // VapStartConnectsToThePipe rather than hanging the class.
        started = Task.Run(() => PlayerLoop.RunFrame(0.016f)).Wait(5000);
        pipe = new("vap_pipe");
        pipe.WaitForConnectionAsync().Wait(5000);
        return cam;
    }

    /// <summary>Sends a command from a known scene; gives the reply and the scene after it.</summary>
    static string Command(char command, float angle = 0)
    {
        (cam.backgroundColor, cam.clearFlags, cam.transform.rotation, RenderSettings.skybox) = (default, 0, Quaternion.Euler(1, 2, 3), null);
        horizon.SetActive(true);
        horizon.transform.rotation = default;
        // Four angle bytes follow every command here, even those that take no angle.
        pipe.Write([(byte)command, .. BitConverter.GetBytes(angle)]);
        if (read.IsCompleted) read = pipe.ReadAsync(reply, 0, 1);
        Thread.Sleep(200);
        // The reply must come from work done during frames, not before them.
        Assert.False(read.IsCompleted); // not answered before frames have run
        // Up to 100 frames of 0.016 s, about 1.6 simulated seconds, before the command counts as
        // unanswered.
        for (int i = 0; i < 100 && !read.IsCompleted; i++) { PlayerLoop.RunFrame(0.016f); Thread.Sleep(16); }
        return $"{(read.IsCompleted ? (char)reply[0] : "none")} {cam.backgroundColor} {cam.clearFlags} {cam.transform.rotation.eulerAngles} " +
            $"{RenderSettings.skybox?.name} {horizon.activeSelf} {horizon.transform.rotation.eulerAngles}";
    }

    [Fact]
    public void ColorChangerHoldsWhiteAndBlackFiveSecondsEach()
    {
        var cube = new GameObject("Cube");
        var material = cube.AddComponent<Renderer>().material;
        cube.AddComponent<ColorChanger>();
        // The frame lengths straddle each switch: 4.5 s after the first frame is short of 5, one
        // more second passes it, and the last 5 s meets the next due time exactly, since the
        // stub's clock and due time add the same floats.
        PlayerLoop.RunFrame(1);
        Assert.Equal(Color.white, material.color);
        PlayerLoop.RunFrame(4.5f);
        Assert.Equal(Color.white, material.color);
        PlayerLoop.RunFrame(1);
        Assert.Equal(Color.black, material.color);
        PlayerLoop.RunFrame(5);
        Assert.Equal(Color.white, material.color);
    }

    [Fact]
    public void ColorChangerWithoutRendererOnlyWarns()
    {
        var (console, written) = (Console.Out, new StringWriter());
        Console.SetOut(written);
        new GameObject("Empty").AddComponent<ColorChanger>();
        PlayerLoop.RunFrame(1);
        Console.SetOut(console);
        Assert.Contains("No Renderer component found", written.ToString());
        // The stub prints any exception thrown in Start, so output containing "Exception" would
        // show that Start threw.
        Assert.DoesNotContain("Exception", written.ToString());
    }

    [Fact]
    public void VapStartConnectsToThePipe() => Assert.True(started && pipe.IsConnected);

    [Fact]
    public void SceneCommands()
    {
        Assert.Equal("p RGBA(1, 1, 1, 1) 0 (1, 2, 3)  True (0, 0, 0)", Command('1'));
        Assert.Equal("p RGBA(0, 0, 0, 1) Skybox (1, 2, 3)  False (90, 0, 0)", Command('2'));
        Assert.Equal("p RGBA(0, 0, 0, 1) Skybox (1, 2, 3) Grid False (0, 0, 0)", Command('3'));
        Assert.Equal("p RGBA(0, 0, 0, 1) Skybox (-5, 0, 0)  False (90, 0, 0)", Command('4'));
    }

    [Fact]
    public void ViewCommandsSetOneAngleAndKeepTheOthers()
    {
        // Each view command replaces one axis of (1, 2, 3): r the third, p the first, y the
        // second.
        Assert.Equal("p RGBA(0, 0, 0, 0) 0 (1, 2, 30)  True (0, 0, 0)", Command('r', 30));
        Assert.Equal("p RGBA(0, 0, 0, 0) 0 (10, 2, 3)  True (0, 0, 0)", Command('p', 10));
        Assert.Equal("p RGBA(0, 0, 0, 0) 0 (1, 45, 3)  True (0, 0, 0)", Command('y', 45));
    }

    [Fact]
    public void SkyboxCommands()
    {
        Assert.Equal("p RGBA(0, 0, 0, 0) Skybox (1, 2, 3) Red True (0, 0, 0)", Command('c'));
        Assert.Equal("p RGBA(0, 0, 0, 0) Skybox (1, 2, 3) Green True (0, 0, 0)", Command('v'));
        Assert.Equal("p RGBA(0, 0, 0, 0) Skybox (1, 2, 3) Blue True (0, 0, 0)", Command('b'));
    }

    [Fact]
    public void UnknownCommandGetsNoReplyAndChangesNothing()
    {
        Assert.Equal("none RGBA(0, 0, 0, 0) 0 (1, 2, 3)  True (0, 0, 0)", Command('x'));
        // The pipe still answers after an unknown command, through the read that command left
        // pending.
        Assert.StartsWith("p ", Command('1'));
    }
}
