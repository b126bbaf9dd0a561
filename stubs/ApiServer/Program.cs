// Stand-in for the editor's HTTP API server (config/json server, update server and the account
// and licence server), which cannot be had here. It serves the files under files/ beside it at
// /api/... (404 for a missing file) and refuses every login and registration: it keeps no users
// and makes no keys, so the editor's licence gate stays closed.
//
//   dotnet run --project stubs/ApiServer -- 127.0.0.1 8088
//   then start the editor with DALSALIX_API_BASE_URL=http://127.0.0.1:8088/api
using System.Net;
using System.Text;

namespace ApiServer;

public static class Program
{
    public const string RefusalMessage = "Stand-in server: sign-in and registration are not available here.";

    public static void Main(string[] args)
    {
        string host = args.Length > 0 ? args[0] : "127.0.0.1";
        int port = args.Length > 1 ? int.Parse(args[1]) : 8088;
        using var listener = Start(host, port, Path.Combine(AppContext.BaseDirectory, "files"));
        Console.WriteLine($"Serving http://{host}:{port}/api/ (Ctrl+C to stop)");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(string host, int port, string root)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://{host}:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                try
                {
                    Handle(await listener.GetContextAsync(), root);
                }
                catch (Exception) when (!listener.IsListening)
                {
                }
            }
        });
        return listener;
    }

    private static void Handle(HttpListenerContext context, string root)
    {
        string path = context.Request.Url!.AbsolutePath;
        var response = context.Response;
        byte[] body;
        if (context.Request.HttpMethod == "POST" && path is "/api/login.php" or "/api/register.php")
        {
            response.ContentType = "application/json";
            body = Encoding.UTF8.GetBytes($"{{\"success\":false,\"message\":\"{RefusalMessage}\"}}");
        }
        else if (context.Request.HttpMethod == "GET" && path.StartsWith("/api/") && File.Exists(Path.Combine(root, path["/api/".Length..])))
        {
            body = File.ReadAllBytes(Path.Combine(root, path["/api/".Length..]));
        }
        else
        {
            response.StatusCode = 404;
            body = Encoding.UTF8.GetBytes("Not found");
        }
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
        response.Close();
    }
}
