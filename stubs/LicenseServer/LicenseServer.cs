// Stand-in for the licence server (grader-portal's licence API), which is a sign-in service and
// is not rebuilt here. It listens on 127.0.0.1 and refuses every call — activate, refresh,
// sheets/consume, deactivate — with 403 and {"ok": false, "error": …, "message_ar": …}, always.
//   dotnet run --project stubs/LicenseServer -- 8787
//   OMR_LICENSE_API=http://127.0.0.1:8787/grader/api/v1/
using System.Net;
using System.Text;

namespace LicenseServer;

public static class RefusingLicenseServer
{
    public const string Body =
        """{"ok": false, "error": "licence_server_stand_in", "message_ar": "خادم الترخيص البديل يرفض كل الطلبات: لا ترخيص من هنا."}""";

    public static async Task Main(string[] args)
    {
        var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 8787;
        Console.WriteLine($"Refusing licence server on http://127.0.0.1:{port}/");
        await Serve(port, CancellationToken.None);
    }

    /// <summary>Answers every request on the port with a refusal until cancelled.</summary>
    public static async Task Serve(int port, CancellationToken stop)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        using var registration = stop.Register(listener.Stop);
        while (!stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (stop.IsCancellationRequested) { return; }
            var bytes = Encoding.UTF8.GetBytes(Body);
            context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(bytes, stop);
            context.Response.Close();
        }
    }
}
