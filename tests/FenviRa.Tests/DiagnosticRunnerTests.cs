/*
 * Runs DiagnosticRunner end to end and checks a full quick run, an extended run stopped after its
 * first sample, VPN detection, and report upload. Also checks how the status drops when a VPN
 * client runs or when names are missing from /etc/hosts. Tests that start a VpnClient or rewrite
 * /etc/hosts undo the change before they finish, so later tests see an unchanged machine.
 */
using System.Diagnostics;
using System.Text.Json;

// Some tests change the stand-in world (the client's /etc/hosts, a VPN client process), so none run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenviRa.Tests;

// Runs only inside stubs/run.sh, where the runner's fixed addresses and names belong to the stand-ins.
public sealed class DiagnosticRunnerTests
{
    /// <summary>
    /// Quick run with no-op log and progress callbacks.
    /// </summary>
    private static Task<Report> QuickRunAsync() => new DiagnosticRunner().RunAsync(false, CancellationToken.None, _ => { }, _ => { });

    [Fact]
    public async Task QuickRunReportsEveryCheckPassed()
    {
        var runner = new DiagnosticRunner();
        var progress = new List<int>();
        var report = await runner.RunAsync(false, CancellationToken.None, _ => { }, progress.Add);

        Assert.Equal("ok", report.Summary.Status);
        // These counts are exact, so any change in how many targets, resolved domains, controls,
        // latency series or timeline entries a quick run reports must be made here too.
        Assert.Equal(3, report.Targets.Count);
        Assert.All(report.Targets, target =>
        {
            Assert.True(target.Tcp443!.Ok && target.Tls!.Ok && target.Https!.Ok && target.Icmp!.Ok, target.Name);
            // The TLS check records the SNI it sent, and this must equal the target's own SNI.
            Assert.Equal(target.Sni, target.Tls.Data!["sni"]);
        });
        Assert.Equal(5, report.Domains.Count(domain => domain.Dns!.Ok));
        Assert.True(report.Samples[0].Doh.Ok);
        Assert.Equal(3, report.Controls.Count(control => control.Https!.Ok));
        Assert.Equal("Ethernet", report.Network.ConnectionType);
        Assert.Equal(("198.51.100.7", "AS64496", "Example-Telecom"), (report.Network.PublicIp, report.Network.Asn, report.Network.Operator));
        Assert.Equal(12, report.Latency.Count(stat => stat.P50 is not null));
        Assert.Equal(3, report.Timeline.Count);
        Assert.Equal(100, progress[^1]);
        // Assert.Same checks that the runner keeps this very report object, not a copy.
        Assert.Same(report, runner.LastReport);
    }

    [Fact]
    public async Task ExtendedRunStoppedAfterFirstSampleKeepsItAndSaysSo()
    {
        using var stop = new CancellationTokenSource();
        // Cancels from the log callback once the runner announces the next sample, so the stop
        // lands between the first and second sample.
        var report = await new DiagnosticRunner().RunAsync(true, stop.Token, line =>
        {
            if (line.StartsWith("[..] Следующий замер")) stop.Cancel();
        }, _ => { });

        Assert.Equal("extended", report.Mode);
        Assert.Single(report.Samples);
        Assert.Contains("Тестирование остановлено пользователем.", report.Summary.Notes);
    }

    [Fact]
    public void DetectVpnFindsVpnClientProcess()
    {
        // Assumes no VPN client is running before the fake one starts.
        var direct = DiagnosticRunner.DetectVpn();
        Assert.False(direct.VpnActive);
        Assert.Equal("Ethernet", direct.ConnectionType);

        using var client = new VpnClient();
        var vpn = DiagnosticRunner.DetectVpn();
        Assert.True(vpn.VpnActive);
        Assert.Contains("happ", vpn.Clients);
    }

    [Fact]
    public async Task UploadStoresReportJsonAndRefusesOtherBodies()
    {
        // A minimal report is enough, because the upload endpoint only checks that the body parses
        // as JSON.
        var json = JsonSerializer.Serialize(new Report { Mode = "quick" });
        var (ok, detail) = await DiagnosticRunner.UploadAsync(json, CancellationToken.None);
        Assert.True(ok, detail);
        Assert.StartsWith("HTTP 200 ", detail);
        // The detail is "HTTP 200 " followed by the response body, whose id names the stored file.
        var id = JsonDocument.Parse(detail["HTTP 200 ".Length..]).RootElement.GetProperty("id").GetString()!;
        // Exact equality shows the upload sends the JSON unchanged.
        Assert.Equal(json, File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("STUB_REPORTS")!, id)));

        var refused = await DiagnosticRunner.UploadAsync("no json", CancellationToken.None);
        Assert.False(refused.Ok);
        Assert.StartsWith("HTTP 400", refused.Detail);
    }

    [Fact]
    public async Task VpnClientMakesQuickRunInconclusive()
    {
        using var client = new VpnClient();
        var report = await QuickRunAsync();

        // A running VPN client turns a passing run into inconclusive with low confidence, not ok.
        Assert.Equal("inconclusive", report.Summary.Status);
        Assert.Equal("low", report.Summary.MeasurementConfidence);
        Assert.Contains(report.Summary.Limitations, limitation => limitation.StartsWith("Обнаружен VPN-клиент: happ."));
    }

    [Fact]
    public async Task NamesMissingFromHostsDegradeRunAndIdentityFallsBackToTrace()
    {
        var hosts = File.ReadAllText("/etc/hosts");
        // Removing gitter makes its DNS check the only failure, and removing ipinfo.io forces
        // identity to come from the trace, which gives a country but no ASN.
        File.WriteAllText("/etc/hosts", hosts.Replace(" gitter.vpnhost.example", "").Replace(" ipinfo.io", ""));
        try
        {
            var report = await QuickRunAsync();

            Assert.Equal("degraded", report.Summary.Status);
            Assert.Equal(["dns:gitter.vpnhost.example"], report.Summary.Failures);
            Assert.Equal(("198.51.100.7", "RU", null), (report.Network.PublicIp, report.Network.Country, report.Network.Asn));
        }
        finally
        {
            // Restored in finally even when an assertion fails, since later tests need the full
            // hosts file.
            File.WriteAllText("/etc/hosts", hosts);
        }
    }

    // A process named like a VPN client: a copy of sleep called happ, stopped on dispose.
    private sealed class VpnClient : IDisposable
    {
        /// <summary>
        /// A fresh temporary directory lets the copied binary be named exactly happ.
        /// </summary>
        private readonly string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "happ");
        private readonly Process process;

        public VpnClient()
        {
            File.Copy("/bin/sleep", path);
            process = Process.Start(path, "300");
        }

        public void Dispose()
        {
            // Waits for exit so the process is gone before its directory is deleted and before the
            // next DetectVpn.
            process.Kill();
            process.WaitForExit();
            Directory.Delete(Path.GetDirectoryName(path)!, true);
        }
    }
}
