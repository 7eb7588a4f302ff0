using System.Net.Sockets;
using System.Text;

namespace Many.Core;

/// <summary>
/// A browser on another PC that opens http://this-pc:port/ gets the file this program was started
/// from, so Many can be set up there. A Many peer opens with a binary frame, never with an HTTP verb.
/// </summary>
public static class InstallerShare
{
    /// <summary>True when the connection was an HTTP request: it has been answered and closed.</summary>
    public static bool TryHandle(TcpClient tcp, int port)
    {
        try
        {
            // Look at the first bytes without taking them, so a peer's Hello stays for the handshake.
            var s = tcp.Client;
            var head = new byte[4];
            if (!s.Poll(2_000_000, SelectMode.SelectRead) || s.Receive(head, SocketFlags.Peek) < 4) return false;
            var verb = Encoding.ASCII.GetString(head);
            if (verb != "GET " && verb != "HEAD") return false;
            using (tcp)
            {
                var stream = tcp.GetStream();
                stream.ReadTimeout = 5000;
                var request = ReadHead(stream);
                var path = request.Split(' ', 3) is { Length: 3 } parts ? parts[1] : "";
                var file = Environment.ProcessPath;
                if (path != "/" || file == null || !File.Exists(file))
                {
                    stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                    return true;
                }
                using var f = File.OpenRead(file);
                stream.Write(Encoding.ASCII.GetBytes(
                    "HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\n" +
                    $"Content-Disposition: attachment; filename=\"{Path.GetFileName(file)}\"\r\n" +
                    $"Content-Length: {f.Length}\r\nConnection: close\r\n\r\n"));
                if (verb == "GET ") f.CopyTo(stream);
                Log.Info($"installer sent to {tcp.Client.RemoteEndPoint} from port {port}");
                return true;
            }
        }
        catch (Exception e) when (e is IOException or SocketException)
        {
            tcp.Dispose();
            return true;
        }
    }

    /// <summary>Reads the request up to its blank line (8 KiB at most); returns its first line.</summary>
    private static string ReadHead(Stream s)
    {
        var buf = new List<byte>();
        while (buf.Count < 8192 && !(buf.Count >= 4 && buf[^4] == '\r' && buf[^3] == '\n' && buf[^2] == '\r' && buf[^1] == '\n'))
        {
            var b = s.ReadByte();
            if (b < 0) break;
            buf.Add((byte)b);
        }
        return Encoding.ASCII.GetString(buf.ToArray()).Split("\r\n")[0];
    }
}
