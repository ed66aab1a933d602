/*
 * Runs the real LicenseApiClient over HTTP on the loopback address. It is tested once against
 * RefusingLicenseServer and once against a port with no listener, checking how each call's
 * ApiResult reports the outcome.
 */
using System.Net;
using System.Net.Sockets;
using LicenseServer;
using OmrGrader.Core.Licensing;

namespace OmrGrader.Core.Tests;

/// <summary>The licence API client against the refusing licence-server stand-in, and against nothing.</summary>
public sealed class LicenseApiClientTests
{
    /// <summary>
    /// Binding to port 0 lets the OS choose an unused port. The listener is stopped when it is
    /// disposed, which hands the port back for the test to use.
    /// </summary>
    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    private static LicenseApiClient Client(int port) =>
        new(LicenseApiClient.CreateHttpClient($"http://127.0.0.1:{port}/grader/api/v1/"));

    [Fact]
    public async Task Every_call_is_rejected_with_the_servers_arabic_message()
    {
        var port = FreePort();
        using var stop = new CancellationTokenSource();
        var server = RefusingLicenseServer.Serve(port, stop.Token);
        var api = Client(port);

        // Reduces each ApiResult<T> to its outcome and message, so results of different types fit
        // in one array.
        static (ApiOutcome Outcome, string? Message) Of<T>(ApiResult<T> r) where T : class => (r.Outcome, r.MessageAr);
        var outcomes = new[]
        {
            Of(await api.ActivateAsync("t@school.example", "secret", "fp", "PC", "1.0.0", "Windows")),
            Of(await api.RefreshAsync("key", 7, "fp", "1.0.0", 2)),
            Of(await api.ConsumeAsync("key", 7, "1447-1", [new SheetItem("exam", "h")])),
            Of(await api.DeactivateAsync("key", 7, "fp")),
        };
        // The server is stopped and awaited before the asserts, so its task ends within the test.
        stop.Cancel();
        await server;

        Assert.All(outcomes, o =>
        {
            Assert.Equal(ApiOutcome.Rejected, o.Outcome);
            Assert.StartsWith("خادم الترخيص البديل يرفض", o.Message);
        });
    }

    [Fact]
    public async Task Nothing_listening_is_offline()
    {
        var result = await Client(FreePort()).RefreshAsync("key", 7, "fp", "1.0.0", 0);
        Assert.Equal(ApiOutcome.Offline, result.Outcome);
        Assert.Null(result.Value);
    }
}
