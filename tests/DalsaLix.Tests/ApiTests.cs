/*
 * Runs the config download, login, registration and update check against a local HTTP server that
 * xUnit starts once for the class. Some tests then switch to a free port with no listener to see
 * how each job fails. Each test instance points DALSALIX_API_BASE_URL back at the server in its
 * constructor, so a test that switched to the empty port does not affect the next one.
 */
using System.Net;
using System.Net.Sockets;
using DalsaLix.Services;

namespace DalsaLix.Tests;

/// <summary>Starts the stand-in API server on 127.0.0.1 for the tests of this class and stops it after them.</summary>
public sealed class StandInServer : IDisposable
{
    public string BaseUrl { get; }
    private readonly HttpListener _listener;

    public StandInServer()
    {
        int port = FreePort();
        _listener = ApiServer.Program.Start("127.0.0.1", port, Path.Combine(AppContext.BaseDirectory, "files"));
        BaseUrl = $"http://127.0.0.1:{port}/api";
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose an unused loopback port. The probe is stopped so the
    /// caller can bind that port itself.
    /// </summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Runs once, after every test of the class has finished.
    /// </summary>
    public void Dispose() => _listener.Close();
}

/// <summary>
/// The jobs that go through the API: the requests go to AppConstants.API_BASE_URL, which these
/// tests point at the stand-in or at a port where nothing listens.
/// </summary>
public class ApiTests : IClassFixture<StandInServer>
{
    private readonly StandInServer _server;

    public ApiTests(StandInServer server)
    {
        _server = server;
        Environment.SetEnvironmentVariable("DALSALIX_API_BASE_URL", server.BaseUrl);
    }

    private static void PointAtNoServer() =>
        Environment.SetEnvironmentVariable("DALSALIX_API_BASE_URL", $"http://127.0.0.1:{StandInServer.FreePort()}/api");

    [Fact]
    public async Task TheConfigOfADataFileVersionIsDownloadedAndCachedEncrypted()
    {
        var path = await ConfigRepository.DownloadConfigForVersionAsync(Sample.Version, "instance_api_test");

        Assert.True(CryptoService.IsEncrypted(path));
        var tables = new ConfigParser().ParseConfig(path);
        Assert.Equal(new[] { "ITEM_ESSENCE", "CLASS_CONFIG", "MONSTER_ESSENCE", "TALK_PROC" }, tables.Select(t => t.Name));
        // A version with no config file on the server gives an empty string rather than an
        // exception.
        Assert.Equal("", await ConfigRepository.DownloadConfigForVersionAsync(99, "instance_api_test"));
    }

    [Fact]
    public async Task LoginAndRegisterAreRefused()
    {
        var login = await LicenseManager.Instance.LoginAsync("user@example.com", "secret", "HWID-TEST");
        Assert.False(login.success);
        Assert.Equal(ApiServer.Program.RefusalMessage, login.message);

        var register = await LicenseManager.Instance.RegisterAsync("User", "user@example.com", "secret", "HWID-TEST");
        Assert.False(register.success);
        Assert.Equal(ApiServer.Program.RefusalMessage, register.message);

        // With nothing listening at the new port, login fails and no user name is left set.
        PointAtNoServer();
        var offline = await LicenseManager.Instance.LoginAsync("user@example.com", "secret", "HWID-TEST");
        Assert.False(offline.success);
        Assert.Null(LicenseManager.Instance.GetCurrentUserName());
    }

    [Fact]
    public async Task TheUpdateCheckReadsTheServersVersion()
    {
        var result = await UpdateChecker.CheckForUpdatesAsync();
        Assert.Null(result.ErrorMessage);
        Assert.Equal("1.0.0", result.LatestVersion!.Version);
        Assert.Equal("1.0.0", result.CurrentVersion);
        Assert.False(result.UpdateAvailable);

        // A failed connection shows up as an ErrorMessage on the result, not as an exception.
        PointAtNoServer();
        Assert.NotNull((await UpdateChecker.CheckForUpdatesAsync()).ErrorMessage);
    }
}
