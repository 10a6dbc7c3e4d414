/*
 * Drives this camera from commands sent by a local named-pipe server, and acknowledges each
 * command after it has rendered. Start minimizes the window, caches the Camera and launches
 * ReadPipe, which connects to the pipe and loops reading messages. Each recognized command changes
 * the background, skybox, horizon or camera rotation, then starts WaitForNextFrame. That coroutine
 * sets the shared send flag after two end-of-frame waits, and WaitForSend polls the flag, so the
 * loop writes one 'p' byte back before it reads the next command.
 */
using System;
using System.Collections;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

public class VAP : MonoBehaviour
{
    public GameObject horizon;
    public Material gridSkybox;
    public Material redSkybox;
    public Material greenSkybox;
    public Material blueSkybox;
    private NamedPipeClientStream pipe;
    Camera cam;
    Color c;
    static float SPEED = 0.1f;
    /// <summary>
    /// The coroutine sets this flag and ReadPipe clears it after writing the acknowledgment;
    /// volatile makes each side read the latest value.
    /// </summary>
    static volatile bool send = false;
    [DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr hwnd, int nCmdShow);

    [DllImport("user32.dll")]
    static extern IntPtr GetActiveWindow();

    IEnumerator WaitForNextFrame()
    {
        // Waiting for two frame ends lets a full frame finish with the new camera state before the
        // acknowledgment is allowed.
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();
        send = true;
        yield return null;
    }
    public async Task<int> WaitForSend() {
        // Polls every 100 ms with no timeout, so ReadPipe stalls until the coroutine sets the
        // flag.
        while(!send){
            await Task.Delay(100);
        }

        return 1;
    }
    async void ReadPipe()
    {

        pipe = new NamedPipeClientStream("vap_pipe");
        // Waits with no timeout until the pipe server accepts the connection.
        await pipe.ConnectAsync();

        byte[] buf = new byte[1024];

        while(true){
            // The flag is true only after a command's WaitForSend returned, so each recognized
            // command gets one 'p' reply and an unrecognized first byte gets none.
            if(send){
                byte[] sb = new byte[1];
                sb[0] = Convert.ToByte('p');
                pipe.Write(sb, 0, 1);
                send = false;
            }

            // A zero-byte read means the server closed the pipe, which ends the loop; only the
            // first five bytes of buf are ever examined.
            if(await pipe.ReadAsync(buf, 0, buf.Length) == 0) break;


            if(buf[0] == '1'){
                cam.backgroundColor = Color.white;
                StartCoroutine(WaitForNextFrame());
                await WaitForSend();
            } else if(buf[0] == '2' )
            {
                cam.backgroundColor = Color.black;
                cam.clearFlags = CameraClearFlags.Skybox;
                horizon.transform.rotation = Quaternion.Euler(90, 0, 0);
                horizon.SetActive(false);
                StartCoroutine(WaitForNextFrame());
                await WaitForSend();
            } else if(buf[0] == '3' )
            {
                cam.backgroundColor = Color.black;
                cam.clearFlags = CameraClearFlags.Skybox;
                RenderSettings.skybox = gridSkybox;
                horizon.SetActive(false);
                StartCoroutine(WaitForNextFrame());
                await WaitForSend();
            } else if(buf[0] == '4' )
            {
                cam.backgroundColor = Color.black;
                cam.clearFlags = CameraClearFlags.Skybox;
                cam.transform.rotation = Quaternion.Euler(-5, 0, 0);
                horizon.transform.rotation = Quaternion.Euler(90, 0, 0);
                horizon.SetActive(false);
                StartCoroutine(WaitForNextFrame());
                await WaitForSend();
            } else if( buf[0] == 'r'){
                // Bytes 1 to 4 hold the angle as a float in machine byte order, and only the z
                // angle changes; a value of 30 keeps x and y and sets z to 30 degrees.
                float rot = BitConverter.ToSingle(buf, 1);
                cam.transform.rotation = Quaternion.Euler(cam.transform.rotation.eulerAngles.x, cam.transform.rotation.eulerAngles.y, rot);
                StartCoroutine(WaitForNextFrame());
                await WaitForSend();
            } else if( buf[0] == 'p'){
                float rot = BitConverter.ToSingle(buf, 1);
                cam.transform.rotation = Quaternion.Euler(rot, cam.transform.rotation.eulerAngles.y, cam.transform.rotation.eulerAngles.z);
                StartCoroutine(WaitForNextFrame());
                await WaitForSend();
            } else if( buf[0] == 'y'){
                float rot = BitConverter.ToSingle(buf, 1);
                cam.transform.rotation = Quaternion.Euler(cam.transform.rotation.eulerAngles.x, rot, cam.transform.rotation.eulerAngles.z);
                StartCoroutine(WaitForNextFrame());
                await WaitForSend();
            }else if(buf[0] == 'c'){
                cam.clearFlags = CameraClearFlags.Skybox;
                RenderSettings.skybox = redSkybox;
                StartCoroutine(WaitForNextFrame());
                await WaitForSend();
            }else if(buf[0] == 'v'){
                cam.clearFlags = CameraClearFlags.Skybox;
                RenderSettings.skybox = greenSkybox;
                StartCoroutine(WaitForNextFrame());
                await WaitForSend();
            }else if(buf[0] == 'b'){
                cam.clearFlags = CameraClearFlags.Skybox;
                RenderSettings.skybox = blueSkybox;
                StartCoroutine(WaitForNextFrame());
                await WaitForSend();
            }
            Thread.Yield();

        }


    }

    void Start() {
        // nCmdShow 2 minimizes this window, leaving the rendering to continue.
        ShowWindow(GetActiveWindow(), 2);
        cam = GetComponent<Camera>();
        ReadPipe();

    }

    void OnDestroy() {
        // pipe stays null until ReadPipe runs, so the null check avoids an exception on teardown.
        pipe?.Dispose();
    }
}
