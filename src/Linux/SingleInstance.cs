/*
 * Keeps one copy per user. claim first tries to connect to the socket; if that works, another copy
 * is listening, so it sends "show" and returns false. Otherwise it replaces any leftover socket
 * file with its own listener. listen only works after a successful claim, and it runs an accept
 * loop on a background thread that calls onShow for each connection.
 */
using System.Net.Sockets;
using System.Threading;
using DeskPet.Shell;

namespace DeskPet.Linux;

/// <summary>One copy per user session, over a Unix socket in the runtime directory: a second
/// launch asks the first to show itself and exits.</summary>
public static class SingleInstance {
    private static Socket? listener;

    private static string socketPath {
        get {
            var dir = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) {
                // Without a usable runtime directory, this falls back to a per-user folder under
                // the temp path.
                dir = Path.Combine(Path.GetTempPath(), "deskfloof-" + Environment.UserName);
                Directory.CreateDirectory(dir);
            }
            return Path.Combine(dir, "deskfloof.sock");
        }
    }

    public static bool claim() {
        var path = socketPath;
        try {
            using var sock = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            // This throws SocketException when nothing is listening, including on a stale file
            // left by a crashed run.
            sock.Connect(new UnixDomainSocketEndPoint(path));
            sock.Send("show\n"u8);
            return false;
        } catch (SocketException) {
        }
        Socket? opened = null;
        try {
            // A leftover socket file would make Bind fail, so it is removed first.
            if (File.Exists(path)) File.Delete(path);
            var sock = opened = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            sock.Bind(new UnixDomainSocketEndPoint(path));
            sock.Listen(4);
            listener = sock;
        } catch (Exception e) {
            opened?.Dispose();
            Log.error("single instance", e);
        }
        // The result is true even if binding failed: the app still runs, just without a listener
        // for later launches.
        return true;
    }

    /// <summary>Accepts connections on a background thread of its own and calls back for each.</summary>
    public static void listen(Action onShow) {
        if (listener is not { } sock) return;
        new Thread(() => {
            while (true) {
                try {
                    using var conn = sock.Accept();
                    var buf = new byte[16];
                    conn.ReceiveTimeout = 1000;
                    try {
                        // At most 16 bytes are read, waiting up to a second. The content is not
                        // checked, so any connection, even a silent one, triggers onShow.
                        conn.Receive(buf);
                    } catch (SocketException) {
                    }
                    // onShow runs on this listener thread, not the UI thread.
                    onShow();
                } catch (Exception e) {
                    Log.error("single instance listen", e);
                    // The pause after an error keeps a persistent failure from spinning the loop.
                    Thread.Sleep(1000);
                }
            }
        }) { IsBackground = true, Name = "Deskfloof.SingleInstance" }.Start();
    }
}
