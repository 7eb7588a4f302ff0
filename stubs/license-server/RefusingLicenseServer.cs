// Stand-in for the license server's customer-portal license-key endpoints (activate, validate,
// deactivate), for tests on this machine. It knows no key, so it refuses every request as the
// real server refuses an unknown key: 404 with a JSON body whose "detail" gives the reason.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Many.Stubs;

public sealed class RefusingLicenseServer : IDisposable
{
    public const string Reason = "License key not found";

    private readonly HttpListener _http = new();
    private int _requests;

    /// <summary>Base address to put in Licensing.Polar.ApiBase.</summary>
    public string Url { get; }

    public int Requests => Volatile.Read(ref _requests);

    public RefusingLicenseServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _http.Prefixes.Add(Url + "/");
        _http.Start();
        new Thread(Serve) { IsBackground = true, Name = "license server stand-in" }.Start();
    }

    private void Serve()
    {
        while (_http.IsListening)
        {
            HttpListenerContext c;
            try { c = _http.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
            Interlocked.Increment(ref _requests);
            var body = Encoding.UTF8.GetBytes($"{{\"error\":\"ResourceNotFound\",\"detail\":\"{Reason}\"}}");
            c.Response.StatusCode = 404;
            c.Response.ContentType = "application/json";
            c.Response.OutputStream.Write(body);
            c.Response.Close();
        }
    }

    public void Dispose() => _http.Close();
}
