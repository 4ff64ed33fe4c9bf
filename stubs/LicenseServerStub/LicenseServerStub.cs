// Stand-in for the PelteTix licensing server and update server, which can't be had here. It runs
// on this machine only (127.0.0.1), holds no key, signs nothing and ALWAYS refuses a license:
//   POST /api/v1/activate       -> {"status":"refused", "message":...} (activation and renewal)
//   POST /api/v1/license-check  -> {"status":"unknown"}   (it knows no install)
//   POST /api/v1/accept-terms   -> {"status":"recorded"}  (acknowledged, nothing kept)
//   POST /api/v1/usage          -> {"status":"not_entitled"}
//   GET  /bs4/version.json      -> {"version":<--version>, "releases":[one note for it]}, no installer;
//                                  the default 1.0.0.0 is the running build, so it is current
// Start: dotnet run --project stubs/LicenseServerStub -- [--port 5080] [--version 1.0.0.0]
// then run PelteTix with PELTETIX_SERVER_URL=http://127.0.0.1:5080 and
// PELTETIX_UPDATE_URL=http://127.0.0.1:5080/bs4/version.json. Tests start it in-process.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace PelteTix.Stubs;

public sealed class LicenseServerStub : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _currentVersion;
    private bool _logRequests;

    /// <summary>http://127.0.0.1:port, without a trailing slash.</summary>
    public string BaseUrl { get; }

    /// <summary>Starts listening at once; port 0 takes a free port.</summary>
    public LicenseServerStub(int port = 0, string currentVersion = "1.0.0.0")
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        _currentVersion = currentVersion;
        BaseUrl = "http://127.0.0.1:" + port;
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Dispose() => _listener.Close();

    public static int Main(string[] args)
    {
        int port = 5080;
        string version = "1.0.0.0";
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            else if (args[i] == "--version") version = args[i + 1];
            else { Console.Error.WriteLine("usage: LicenseServerStub [--port N] [--version V]"); return 2; }
        }
        using var stub = new LicenseServerStub(port, version) { _logRequests = true };
        Console.WriteLine("PelteTix licensing/update stand-in (always refuses a license) at " + stub.BaseUrl +
                          "; Ctrl+C stops it.");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        return 0;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            try { Answer(context); }
            catch (Exception ex) when (ex is HttpListenerException or IOException) { /* client went away */ }
        }
    }

    private void Answer(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        // The request body is read and ignored: every answer is the same whoever asks.
        using (var reader = new StreamReader(request.InputStream)) reader.ReadToEnd();
        string route = request.HttpMethod + " " + request.Url!.AbsolutePath;
        if (_logRequests) Console.WriteLine(route);

        object? body = route switch
        {
            "POST /api/v1/activate" => new
            {
                status = "refused",
                message = "This is the local licensing stand-in: it issues no licenses, so PelteTix stays unactivated.",
            },
            "POST /api/v1/license-check" => new { status = "unknown" },
            "POST /api/v1/accept-terms" => new { status = "recorded" },
            "POST /api/v1/usage" => new { status = "not_entitled" },
            "GET /bs4/version.json" => new
            {
                version = _currentVersion,
                releases = new[] { new { version = _currentVersion, changes = new[] { "Served by the local stand-in: there is no installer." } } },
            },
            _ => null,
        };

        HttpListenerResponse response = context.Response;
        response.StatusCode = body == null ? 404 : 200;
        response.ContentType = "application/json";
        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body ?? new { status = "not_found" }));
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
        response.Close();
    }
}
