using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace IxviNor;

/// <summary>
/// Single-instance IPC over a per-user named pipe. The primary instance holds
/// the pipe; relaunched secondary instances write their fully-resolved
/// launch paths to it before exiting, and the primary opens them in its
/// existing window.
/// </summary>
internal static class InstanceChannel
{
    // One pipe name per user, so each user's instances only talk to each other.
    private static readonly string PipeName =
        "WeldaVio.IxviNor." + Environment.UserName;

    private static NamedPipeServerStream? _server;

    /// <summary>
    /// An argument of -1 grants the foreground right to any process, since the primary's process ID
    /// is not known here.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>
    /// Hands <paramref name="paths"/> to an already-running instance, or
    /// returns <see langword="false"/> if there is none to reach (no pipe, or
    /// the pipe server did not answer in time).
    /// </summary>
    public static bool TrySend(IReadOnlyList<string> paths)
    {
        try
        {
            using NamedPipeClientStream client = new(
                ".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Waits at most 500 ms; a timeout means nothing is listening and is caught below.
            client.Connect(500);

            // This process was launched by the user and may bring a window to
            // the foreground; pass that right on so the primary can activate
            // its own window.
            AllowSetForegroundWindow(-1);

            using StreamWriter writer = new(
                client, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            // One path per line; the server drops empty lines, so a blank path is simply lost.
            foreach (string path in paths)
            {
                writer.WriteLine(path);
            }

            // Flushed before returning true, so every line is in the pipe before the client closes
            // it.
            writer.Flush();
            return true;
        }
        catch (TimeoutException)
        {
            // Every failure returns false, and the caller then starts as the primary instance.
            return false;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Starts serving the pipe, calling <paramref name="onReceived"/> (on a
    /// background thread) once per batch of paths a client sends.
    /// </summary>
    public static void StartServer(Action<string[]> onReceived)
    {
        // maxNumberOfServerInstances: 1 — only one primary may hold the pipe.
        // CurrentUserOnly: only processes of the same user may connect.
        try
        {
            // A single server instance, reused for every client via Disconnect rather than created
            // anew.
            _server = new NamedPipeServerStream(
                PipeName,
                PipeDirection.In,
                maxNumberOfServerInstances: 1,
                PipeTransmissionMode.Byte,
                PipeOptions.CurrentUserOnly);
        }
        catch (IOException)
        {
            // Another process already holds the pipe.
            return;
        }
        catch (UnauthorizedAccessException)
        {
            // The pipe cannot be created with current-user-only access; run
            // without it rather than serve an unprotected pipe.
            return;
        }

        NamedPipeServerStream server = _server;
        // A background thread, so a blocked WaitForConnection never keeps the process alive on
        // exit.
        Thread listener = new(() => ReceiveLoop(server, onReceived))
        {
            IsBackground = true,
            Name = "InstanceChannel",
        };
        listener.Start();
    }

    private static void ReceiveLoop(NamedPipeServerStream server, Action<string[]> onReceived)
    {
        while (true)
        {
            try
            {
                // Blocks until a client connects; clients are served one at a time.
                server.WaitForConnection();
                List<string> paths = new();
                // leaveOpen keeps the pipe alive when the reader is disposed, since it is reused
                // for the next client. BOM detection is off to match the writer's UTF-8 without
                // BOM.
                using (StreamReader reader = new(
                    server, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
                    detectEncodingFromByteOrderMarks: false, 1024, leaveOpen: true))
                {
                    string? line;
                    // Reads until the client closes its end of the pipe.
                    while ((line = reader.ReadLine()) is not null)
                    {
                        if (line.Length > 0)
                        {
                            paths.Add(line);
                        }
                    }
                }

                server.Disconnect();
                // The array can be empty if the client sent only blank lines.
                onReceived(paths.ToArray());
            }
            catch (IOException)
            {
                // A client that connected and hung up without sending
                // (process killed between Connect and its write completing)
                // surfaces as a broken pipe here — disconnect it, since a
                // broken pipe is no longer connected but cannot wait again
                // until it is, and wait for the next one.
                try
                {
                    server.Disconnect();
                }
                catch (IOException)
                {
                }
                catch (InvalidOperationException)
                {
                    // The wait itself failed: there is no connection to end.
                }
            }
            catch (ObjectDisposedException)
            {
                // The pipe has been disposed, which ends the loop and the thread.
                break;
            }
        }
    }
}
