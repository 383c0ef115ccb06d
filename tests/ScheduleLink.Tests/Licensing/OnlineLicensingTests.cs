/*
 * Drives OnlineLicensing's activation and FileLicenseCheck's update check against a loopback port.
 * Each test checks the result kind, whether the offline way is offered, and that nothing reaches
 * the network when the offline switch is set. The port comes from FreePort and is used in one of
 * three ways: with the LicenseServer.dll process listening on it, with nothing listening, or with
 * a bare TcpListener whose Pending queue shows whether a connection arrived. ActivateAgainst and
 * every finally block clear the environment variables again, so the next test starts without them.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ScheduleLink.Core.Licensing;
using ScheduleLink.Core.Licensing.Online;
using ScheduleLink.Ui.Licensing;

namespace ScheduleLink.Tests.Licensing;

/// <summary>
/// Online licensing as FileLicenseCheck builds it. The client reads its server from SCHEDULELINK_LICENSE_SERVER,
/// so these tests share one class (xunit runs a class's tests one at a time) and always point it at 127.0.0.1.
/// </summary>
public class OnlineLicensingTests
{
    /// <summary>
    /// Builds OnlineLicensing the same way for every test: a client tagged with the service's
    /// version text, the given offline predicate, a clock fixed at LicenseServiceTests.Day0, and
    /// the log list's Add as the log sink.
    /// </summary>
    private static OnlineLicensing Online(LicenseService service, Func<bool> offline, List<string> log) =>
        new OnlineLicensing(service, new OnlineLicensingClient(service.Build.VersionText), offline,
            () => LicenseServiceTests.Day0, log.Add);

    private static int FreePort()
    {
        // Binding to port 0 lets the OS pick an unused loopback port. The listener is stopped
        // straight away, so the number can be handed to a server or left with nothing on it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static async Task<OnlineResult> ActivateAgainst(string server, LicenseService service, Func<bool> offline)
    {
        // The client reads its server from this variable, so it must be set before Online builds
        // the client and ActivateAsync runs.
        Environment.SetEnvironmentVariable(OnlineLicensingClient.ServerVariable, server);
        try
        {
            return await Online(service, offline, new List<string>()).ActivateAsync("ABCDE-FGHJK-MNPQR-STVWX", null);
        }
        finally
        {
            // Cleared in finally so that a failed assertion or an exception does not leave later
            // tests pointing at this port.
            Environment.SetEnvironmentVariable(OnlineLicensingClient.ServerVariable, null);
        }
    }

    /// <summary>Starts the licence-server stand-in; it prints one line once it listens, then one per request.</summary>
    private static async Task<Process> StandIn(int port)
    {
        // LicenseServer.dll is expected beside the test assembly. It is started with dotnet and
        // takes the port as its one argument.
        var stub = Path.Combine(AppContext.BaseDirectory, "LicenseServer.dll");
        var server = Process.Start(new ProcessStartInfo("dotnet", "\"" + stub + "\" " + port)
        {
            RedirectStandardOutput = true,
            UseShellExecute = false
        })!;
        // Waiting for the first output line means the server is listening before the test sends
        // anything. The 30-second limit turns a server that never starts into a failure instead of
        // a hang.
        Assert.NotNull(await server.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)));
        return server;
    }

    [Fact]
    public async Task Activation_against_the_stand_in_is_refused_and_offers_the_offline_way()
    {
        var port = FreePort();
        using var server = await StandIn(port);
        try
        {
            var service = LicenseServiceTests.Service(TestFiles.TempFolder(), LicenseServiceTests.Day0);
            // The offline predicate is always false here, so the refusal comes from the server's
            // answer and not from the switch.
            var result = await ActivateAgainst("http://127.0.0.1:" + port + "/", service, () => false);

            Assert.Equal(OnlineResultKind.Refused, result.Kind);
            Assert.True(result.OfferOffline);
            Assert.Contains("sends no license", result.Message);
            // A refused activation must leave no per-user licence file behind, and the service
            // must still report trial mode.
            Assert.False(File.Exists(service.Locations.PerUserFile));
            Assert.Equal(LicenseMode.Trial, service.Peek().Mode);
        }
        finally
        {
            // Killed in finally because the process keeps running otherwise; the using only
            // disposes the Process object.
            server.Kill();
        }
    }

    [Fact]
    public async Task An_address_with_nothing_listening_is_unreachable()
    {
        var service = LicenseServiceTests.Service(TestFiles.TempFolder(), LicenseServiceTests.Day0);
        // A fresh FreePort with nothing started on it gives a refused connection. That is reported
        // as Unreachable and still offers the offline way.
        var result = await ActivateAgainst("http://127.0.0.1:" + FreePort() + "/", service, () => false);

        Assert.Equal(OnlineResultKind.Unreachable, result.Kind);
        Assert.True(result.OfferOffline);
    }

    [Fact]
    public async Task With_the_offline_switch_set_nothing_goes_to_the_network()
    {
        // A real listener sits on the target port: had the client connected, the connection would
        // wait in its queue and Pending would be true.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Environment.SetEnvironmentVariable(OfflineSwitch.Variable, "1");
        try
        {
            var service = LicenseServiceTests.Service(TestFiles.TempFolder(), LicenseServiceTests.Day0);
            // OfflineSwitch.IsSet reads the variable set above, so the offline predicate is true
            // for this call.
            var result = await ActivateAgainst("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/",
                service, OfflineSwitch.IsSet);

            Assert.Equal(OnlineResultKind.Disabled, result.Kind);
            // Pending false shows that no connection attempt reached the port.
            Assert.False(listener.Pending());
        }
        finally
        {
            Environment.SetEnvironmentVariable(OfflineSwitch.Variable, null);
            listener.Stop();
        }
    }

    [Fact]
    public async Task With_the_offline_switch_set_the_update_check_sends_nothing_to_the_stand_in()
    {
        var port = FreePort();
        using var server = await StandIn(port);
        // Both variables are set before FileLicenseCheck is built, so the update check sees the
        // local server and the switch at the same time.
        Environment.SetEnvironmentVariable(OnlineLicensingClient.ServerVariable, "http://127.0.0.1:" + port + "/");
        Environment.SetEnvironmentVariable(OfflineSwitch.Variable, "1");
        try
        {
            var check = new FileLicenseCheck(() => LicenseServiceTests.Service(TestFiles.TempFolder(), LicenseServiceTests.Day0));
            var result = await check.CheckForUpdatesAsync();

            // OffText is the answer when the switch stops the check before any request is made.
            Assert.Equal(OnlineLicensingClient.OffText, result.Text);
            // The stand-in logs each request in turn: the first it logs must be this probe, not a "latest".
            using var http = new HttpClient();
            (await http.GetAsync("http://127.0.0.1:" + port + "/probe")).Dispose();
            // The 30-second limit keeps a silent server from hanging the test.
            Assert.Contains("/probe", await server.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)));
        }
        finally
        {
            Environment.SetEnvironmentVariable(OfflineSwitch.Variable, null);
            Environment.SetEnvironmentVariable(OnlineLicensingClient.ServerVariable, null);
            server.Kill();
        }
    }
}
