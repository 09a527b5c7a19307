/*
 * Runs a network reachability diagnostic against a fixed set of hosts and builds a Report from it.
 * RunAsync first reads local interface and VPN state and the public exit identity. It then takes
 * one sample with traceroute and, in extended mode, repeats samples about once a minute until
 * twenty minutes have passed since the start. Each sample probes DNS, TCP 443, TLS, HTTPS and ICMP
 * per target, resolves a domain list, makes a DNS-over-HTTPS query and fetches control URLs.
 * Repeated probes are merged into one CheckResult whose Data dictionary carries the attempt counts
 * and RTT lists that BuildLatency later reads. Every probe gets a linked timeout token: only the
 * caller's cancellation escapes as an exception, and any other error becomes an Ok=false result.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace FenviRa;

/// <summary>
/// One instance carries the result of its latest run in LastReport. Most helpers are static and
/// share the static HttpClient, so probes from different runs use one connection pool.
/// </summary>
public sealed class DiagnosticRunner
{
    /// <summary>
    /// Assigned only in RunAsync's finally block, so it also holds stopped or failed runs. It stays
    /// null until the first run ends.
    /// </summary>
    public Report LastReport { get; private set; }

    /// <summary>
    /// Twenty minutes, i.e. 1200 s. The budget is measured from the start of RunAsync, so the
    /// network scan, identity lookup and first sample all count against it.
    /// </summary>
    private const int ExtendedSeconds = 20 * 60;
    /// <summary>
    /// Pause between extended samples. RunAsync shortens the last pause to whatever budget remains.
    /// </summary>
    private const int ExtendedIntervalSeconds = 60;
    /// <summary>
    /// Upper TTL for traceroute. A path longer than this ends without a Success hop.
    /// </summary>
    private const int MaxHops = 15;
    /// <summary>
    /// Endpoint used only by UploadAsync.
    /// </summary>
    private const string UploadUrl = "https://diag.vpnhost.example/api/report";
    private const string DohUrl = "https://1.1.1.1/dns-query?name=vpnhost.example&type=A";

    /// <summary>
    /// Each spec has a display name, an address and a kind. The address is used for TCP, TLS, ICMP
    /// and traceroute. The SNI name is used for the DNS check and as the TLS target host, and the
    /// URL is used for HTTPS. Two specs share one address, so the per-sample traced set runs
    /// traceroute for that address only once.
    /// </summary>
    private static readonly TargetSpec[] NorvabexTargets =
    [
        new("Московский relay", "203.0.113.10", "ip", "vpnhost.example", "https://vpnhost.example/"),
        new("NL selfsteal", "203.0.113.20", "ip", "selfsteal.vpnhost.example", "https://selfsteal.vpnhost.example/"),
        new("NL assets", "203.0.113.20", "ip", "assets.vpnhost.example", "https://assets.vpnhost.example/")
    ];

    /// <summary>
    /// Resolved through the system resolver in every sample. Some names repeat a target's SNI and
    /// are therefore looked up twice per sample; BuildSummary's Distinct collapses the repeated
    /// failure keys.
    /// </summary>
    private static readonly string[] NorvabexDomains =
    [
        "vpnhost.example", "proghct.vpnhost.example", "gitter.vpnhost.example", "selfsteal.vpnhost.example", "assets.vpnhost.example"
    ];

    /// <summary>
    /// Reference HTTPS endpoints fetched once per sample with a single attempt. A failure here is
    /// only a warning, so it never changes the summary status.
    /// </summary>
    private static readonly (string Name, string Url)[] Controls =
    [
        ("Cloudflare", "https://1.1.1.1/"),
        ("Google", "https://www.google.com/generate_204"),
        ("Microsoft", "https://www.microsoft.com/")
    ];

    /// <summary>
    /// One client for all probes, identity lookups and uploads. Connections are pooled, so a later
    /// HTTPS attempt to the same host may reuse an open connection.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();

    /// <summary>
    /// The handler's 6 s connect timeout and the client's 12 s overall timeout act as outer limits.
    /// The per-call linked tokens (10 s for HTTPS probes, 8 s for DoH and identity) usually fire
    /// first. Recycling pooled connections every five minutes makes long extended runs open fresh
    /// connections, which resolve names anew.
    /// </summary>
    private static HttpClient CreateHttp()
    {
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(6),
            AutomaticDecompression = DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        };

        // Applies to every request on this client, uploads included, and caps the 15 s token that
        // UploadAsync uses.
        var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("FenviRa/1.1.0");
        return client;
    }

    /// <summary>
    /// Round-trip ISO 8601 UTC text, used for every timestamp stored in the report.
    /// </summary>
    private static string Now() => DateTimeOffset.UtcNow.ToString("O");

    /// <summary>
    /// Null prints as n/a; other values are rounded to whole milliseconds, e.g. 42.6 gives "43 ms".
    /// </summary>
    private static string FormatMs(double? value) => value is null ? "n/a" : $"{value.Value:F0} ms";

    // ─────────────────────────── Основной цикл ───────────────────────────

    public async Task<Report> RunAsync(bool extended, CancellationToken cancellationToken, Action<string> log, Action<int> progress)
    {
        var report = new Report { Mode = extended ? "extended" : "quick", StartedUtc = Now() };
        // A single start instant drives both the extended-mode budget and DurationSeconds.
        var started = DateTimeOffset.UtcNow;
        try
        {
            log("Сбор сведений о сети...");
            report.Network = CollectNetwork();
            log($"Тип подключения: {report.Network.ConnectionType}; VPN: {(report.Network.VpnActive ? "активен" : "не обнаружен")}");
            // The identity is fetched once per run and applied to report.Network only. Later
            // samples re-read interfaces but not the exit IP.
            var identity = await GetPublicIdentityAsync(cancellationToken);
            ApplyIdentity(report.Network, identity);
            // PublicIp is empty when both identity services failed, or when a response carried no
            // ip field.
            if (!string.IsNullOrEmpty(report.Network.PublicIp))
            {
                log($"Публичный IP: {report.Network.PublicIp}; ASN/оператор: {report.Network.Asn ?? "n/a"} {report.Network.Operator ?? ""}".Trim());
            }
            else
            {
                log("Публичный IP/ASN: недоступно (внешний сервис не ответил)");
            }

            if (report.Network.VpnActive || report.Network.VpnClientProcesses.Count > 0)
            {
                log("[WARN] Обнаружен активный VPN/Happ. Результаты могут не отражать доступность из сети оператора. Для основной диагностики отключите Happ.");
            }

            if (report.Network.ExitIsNorvabex)
            {
                log("[WARN] Выходной IP совпадает с адресом NORVABEX — трафик идёт через наш сервис/VPN.");
            }

            // Only the first sample runs traceroute.
            var firstSample = await RunSampleAsync(cancellationToken, log, true);
            report.Samples.Add(firstSample);
            // The top-level Targets, Domains and Controls mirror the first sample only; later
            // measurements live only in Samples.
            report.Targets = firstSample.Targets;
            report.Domains = firstSample.Domains;
            report.Controls = firstSample.Controls;
            // In extended mode the bar starts at 1 so that 100 is reached only in the finally
            // block.
            progress(extended ? 1 : 100);

            if (extended)
            {
                // Each pass checks the budget, waits min(interval, remaining) seconds, then always
                // takes a sample. The last sample can therefore end after the twenty-minute mark.
                while (!cancellationToken.IsCancellationRequested)
                {
                    var elapsedExtended = (DateTimeOffset.UtcNow - started).TotalSeconds;
                    if (elapsedExtended >= ExtendedSeconds) break;

                    // Example: at 1170.4 s elapsed, (int) gives 1170 and the wait is min(60, 30) =
                    // 30 s. Progress is 1170.4·100/1200 = 97.5, shown as 97.
                    var waitSec = Math.Min(ExtendedIntervalSeconds, ExtendedSeconds - (int)elapsedExtended);
                    if (waitSec > 0)
                    {
                        log($"[..] Следующий замер через {waitSec} с (прошло {elapsedExtended:F0} с из {ExtendedSeconds})");
                        // Clamped to 1–99 so that only the finally block reports 100.
                        progress(Math.Clamp((int)(elapsedExtended * 100 / ExtendedSeconds), 1, 99));
                        // Cancellation during the wait throws OperationCanceledException, which
                        // ends the run as stopped.
                        await Task.Delay(TimeSpan.FromSeconds(waitSec), cancellationToken);
                    }

                    // The first extended sample is labelled number 2, because the initial sample
                    // is already in Samples.
                    log($"--- замер {report.Samples.Count + 1} ---");
                    report.Samples.Add(await RunSampleAsync(cancellationToken, log, false));
                }
            }
        }
        catch (OperationCanceledException)
        {
            // A sample interrupted by cancellation is never added, because RunSampleAsync throws
            // before returning it. Summary figures cover completed samples only.
            report.Summary.Notes.Add("Тестирование остановлено пользователем.");
            log("[STOP] Тестирование остановлено пользователем.");
        }
        catch (Exception ex)
        {
            // Only the exception type goes into the report; the message goes to the log alone.
            report.Summary.Notes.Add($"Ошибка выполнения: {ex.GetType().Name}");
            log($"[FAIL] Ошибка выполнения: {ex.Message}");
        }
        finally
        {
            // The finally block runs on completion, cancellation and error alike, so every report
            // gets its end time, aggregates and summary.
            report.FinishedUtc = Now();
            report.DurationSeconds = Math.Max(0, (DateTimeOffset.UtcNow - started).TotalSeconds);
            report.Latency = BuildLatency(report);
            report.Timeline = BuildTimeline(report);
            // BuildSummary returns a new Summary object. The stop and error notes added in the
            // catch blocks are saved here and copied back afterwards; without this they would be
            // lost.
            var notes = report.Summary?.Notes;
            report.Summary = BuildSummary(report);
            if (notes is not null)
            {
                foreach (var note in notes) report.Summary.Notes.Add(note);
            }
            // Set before the final progress call, so a listener reacting to 100 sees the new
            // report.
            LastReport = report;
            progress(100);
        }

        return report;
    }

    // ─────────────────────────── Один замер ───────────────────────────

    private async Task<SampleResult> RunSampleAsync(CancellationToken ct, Action<string> log, bool withTraceroute)
    {
        // Interfaces and processes are re-read for each sample, so a VPN switched on or off
        // mid-run shows up in that sample's VpnActive.
        var network = CollectNetwork();
        var sample = new SampleResult
        {
            Utc = Now(),
            VpnActive = network.VpnActive,
            ConnectionType = network.ConnectionType
        };
        sample.Targets = [];
        // Addresses already traced in this sample; HashSet.Add returns false for a repeat, which
        // skips traceroute for later specs with the same address.
        var traced = new HashSet<string>();

        if (sample.VpnActive)
        {
            log("[WARN] Активный VPN/Happ: измерения отражают путь через VPN, а не сеть оператора.");
        }

        log($"[..] Проверка NORVABEX, {sample.Utc}");

        // Targets are probed one after another. For each one the order is DNS, 3 TCP, 3 TLS, 3
        // HTTPS, then 4 ICMP pings.
        foreach (var spec in NorvabexTargets)
        {
            ct.ThrowIfCancellationRequested();
            var target = new TargetResult { Name = spec.Name, Value = spec.Value, Kind = spec.Kind, Sni = spec.Sni };
            // DNS checks the SNI name, while TCP, TLS and ICMP connect to the spec's address. A
            // DNS failure therefore does not stop the other probes; HTTPS still resolves the name
            // inside its URL.
            target.Dns = await DnsAsync(spec.Sni, ct);
            target.Tcp443 = await MeasureTcpAsync(spec.Value, ct);
            target.Tls = await MeasureTlsAsync(spec.Value, spec.Sni, ct);
            target.Https = await MeasureHttpsAsync(spec.Url, ct);
            target.Icmp = await IcmpAsync(spec.Value, ct);
            if (withTraceroute && traced.Add(spec.Value))
            {
                log($"[..] Traceroute {spec.Value}...");
                target.Traceroute = await TracerouteAsync(spec.Value, ct);
                if (target.Traceroute.Count == 0)
                {
                    sample.Warnings.Add($"traceroute:{spec.Value}");
                }

                LogTraceroute(target, log);
                // Traced over a VPN, the hops belong to the tunnel path. BuildSummary turns this
                // warning into a limitation note.
                if (sample.VpnActive)
                {
                    sample.Warnings.Add($"traceroute-vpn:{spec.Value}");
                }
            }
            sample.Targets.Add(target);
            // The target is logged first and then classified; classification also sets
            // suspiciousLowRtt flags in the result's Data.
            LogTarget(target, log);
            EvaluateTarget(target, sample);
            // A short pause between targets spaces out the bursts of connections.
            await Task.Delay(80, ct);
        }

        sample.Domains = [];
        foreach (var domain in NorvabexDomains)
        {
            ct.ThrowIfCancellationRequested();
            var domainResult = new DomainResult { Domain = domain, Dns = await DnsAsync(domain, ct) };
            sample.Domains.Add(domainResult);
            var status = domainResult.Dns?.Ok == true ? "OK" : "FAIL";
            log($"[{status}] DNS {domain}: {domainResult.Dns?.Detail ?? domainResult.Dns?.Error ?? "нет ответа"}");
            // An unresolved domain counts as a failure, so it can move the summary from ok to
            // degraded.
            if (domainResult.Dns?.Ok != true) sample.Failures.Add($"dns:{domain}");
        }

        // The query goes to an IP-literal host, so it needs no system DNS. A failure is only a
        // warning.
        sample.Doh = await DohAsync("vpnhost.example", ct);
        log($"[{(sample.Doh.Ok ? "OK" : "WARN")}] DoH 1.1.1.1 vpnhost.example: {sample.Doh.Detail ?? sample.Doh.Error ?? "нет ответа"}");
        if (!sample.Doh.Ok) sample.Warnings.Add("doh:vpnhost.example");

        sample.Controls = [];
        foreach (var (name, url) in Controls)
        {
            ct.ThrowIfCancellationRequested();
            // A single HttpsAsync attempt, not the three-attempt merge used for targets.
            var control = new ControlResult { Name = name, Url = url, Https = await HttpsAsync(url, ct) };
            sample.Controls.Add(control);
            var status = control.Https?.Ok == true ? "OK" : "FAIL";
            log($"[{status}] контроль {name}: {control.Https?.Detail ?? control.Https?.Error ?? "нет ответа"}");
            // A failed control only adds a warning and never affects the summary status.
            if (control.Https?.Ok != true) sample.Warnings.Add($"control:{name}");
            await Task.Delay(80, ct);
        }

        return sample;
    }

    /// <summary>
    /// ICMP prints WARN rather than FAIL, matching EvaluateTarget, where ICMP loss is only a
    /// warning. Each detail falls back to the error and then to a fixed no-answer text.
    /// </summary>
    private static void LogTarget(TargetResult t, Action<string> log)
    {
        log($"[{(t.Tcp443?.Ok == true ? "OK" : "FAIL")}] TCP {t.Value}:443 — {FormatMs(t.Tcp443?.Ms)}");
        log($"[{(t.Tls?.Ok == true ? "OK" : "FAIL")}] TLS {t.Value} SNI {t.Sni} — {t.Tls?.Detail ?? t.Tls?.Error ?? "нет ответа"}");
        log($"[{(t.Https?.Ok == true ? "OK" : "FAIL")}] HTTPS {t.Sni} — {t.Https?.Detail ?? t.Https?.Error ?? "нет ответа"}");
        log($"[{(t.Icmp?.Ok == true ? "OK" : "WARN")}] ICMP {t.Value} — {t.Icmp?.Detail ?? t.Icmp?.Error ?? "нет ответа"}");
    }

    /// <summary>
    /// Sorts each check into the sample's lists. DNS, TCP and HTTPS failures go to Failures, which
    /// decide degraded status. TLS and ICMP go to Warnings. Keys embed the check and the host, so
    /// repeats across samples collapse under Distinct in BuildSummary.
    /// </summary>
    private static void EvaluateTarget(TargetResult t, SampleResult sample)
    {
        if (t.Dns?.Ok != true) sample.Failures.Add($"dns:{t.Sni}");
        if (t.Tcp443?.Ok != true) sample.Failures.Add($"tcp:{t.Value}:443");
        if (t.Https?.Ok != true) sample.Failures.Add($"https:{t.Sni}");
        if (t.Tls?.Ok != true) sample.Warnings.Add($"tls:{t.Sni}");
        if (t.Icmp?.Ok != true) sample.Warnings.Add($"icmp:{t.Value}");
        // Tcp443.Ms is the median from MergeAttempts. A connect under 2 ms means something local
        // answered, so it is flagged. A null Ms does not match the pattern.
        if (t.Tcp443?.Ok == true && t.Tcp443.Ms is < 2)
        {
            // Merged results always carry Data, so the flag lands in the stored JSON beside the
            // warning.
            if (t.Tcp443.Data is not null) t.Tcp443.Data["suspiciousLowRtt"] = true;
            sample.Warnings.Add($"tcp-low-rtt:{t.Value}");
        }

        // Ping times are whole milliseconds averaged over replies. For example, replies of 0, 0, 1
        // and 0 ms average 0.25, which is below 1 and gets flagged.
        if (t.Icmp?.Ok == true && t.Icmp.Ms is < 1)
        {
            if (t.Icmp.Data is not null) t.Icmp.Data["suspiciousLowRtt"] = true;
            sample.Warnings.Add($"icmp-zero-rtt:{t.Value}");
        }

        // Added once per target per sample whenever the sample saw a VPN.
        if (sample.VpnActive)
        {
            sample.Warnings.Add($"vpn-path:{t.Value}");
        }
    }

    private static void LogTraceroute(TargetResult target, Action<string> log)
    {
        var hops = target.Traceroute;
        // Null covers targets whose address was already traced; empty covers a traceroute that
        // produced no hops.
        if (hops is null || hops.Count == 0)
        {
            log($"[WARN] Traceroute {target.Value}: нет данных (не поддерживается/заблокировано/VPN)");
            return;
        }

        foreach (var hop in hops)
        {
            // A hop without an address or time prints an asterisk in that position, as for a
            // timed-out TTL.
            log($"[TRACE] {target.Value} ttl={hop.Ttl} {hop.Address ?? "*"} {hop.Ms?.ToString("F0") ?? "*"} ms {hop.Status}");
        }
    }

    // ─────────────────────────── Сеть ───────────────────────────

    public static VpnSnapshot DetectVpn()
    {
        // Runs the full interface and process scan and keeps only the VPN-related fields. No
        // public identity is fetched here.
        var network = CollectNetwork();
        return new VpnSnapshot(network.VpnActive, network.VpnClientProcesses, network.ConnectionType, network.VpnInterfaces);
    }

    /// <summary>
    /// Builds NetworkInfo from interfaces that are up and not loopback. Each one is marked VPN or
    /// not, a primary non-VPN interface is chosen for the connection type and local address, and
    /// the process scan is added to the VPN verdict.
    /// </summary>
    private static NetworkInfo CollectNetwork()
    {
        var info = new NetworkInfo { Detection = "Windows NetworkInterface type/gateway/VPN tunnel + process scan" };
        var allInterfaces = new List<(NetworkInterface Ni, bool IsNormal, bool IsVpn)>();

        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            var props = ni.GetIPProperties();
            // IPv4 link-local addresses (169.254.x.x) are dropped. IPv6 link-local addresses are
            // kept.
            var addresses = props.UnicastAddresses.Select(a => a.Address).Where(a => !IPAddress.IsLoopback(a) && !a.ToString().StartsWith("169.254.", StringComparison.Ordinal)).Select(a => a.ToString()).Distinct().ToList();
            var gateways = props.GatewayAddresses.Select(g => g.Address).Where(a => a is not null && !a.Equals(IPAddress.Any) && !a.Equals(IPAddress.IPv6Any)).Select(a => a.ToString()).Distinct().ToList();
            var vpn = IsVpn(ni);
            var type = TypeName(ni);
            info.Interfaces.Add(new InterfaceInfo
            {
                Name = ni.Name,
                Description = ni.Description,
                Type = type,
                Status = ni.OperationalStatus.ToString(),
                Addresses = addresses,
                Gateways = gateways
            });

            if (vpn) info.VpnInterfaces.Add(ni.Name);
            allInterfaces.Add((ni, !vpn, vpn));
        }

        // Picks the first non-VPN interface with any gateway entry. Failing that, it takes the
        // first listed interface even if it is a VPN. With no interfaces up, the default tuple
        // yields a null interface and the type stays unknown.
        var normal = allInterfaces
            .Where(c => c.IsNormal && c.Ni.GetIPProperties().GatewayAddresses.Any(g => g.Address is not null))
            .Select(c => c.Ni)
            .FirstOrDefault() ?? allInterfaces.FirstOrDefault().Ni;

        if (normal is not null) info.ConnectionType = TypeName(normal);
        else info.ConnectionType = "unknown";

        info.VpnClientProcesses = DetectVpnProcesses();

        // A matching process alone is enough, so a running VPN client with no tunnel interface
        // still sets VpnActive.
        info.VpnActive = info.VpnInterfaces.Count > 0 || allInterfaces.Any(c => c.IsVpn) || info.VpnClientProcesses.Count > 0;
        info.MeasurementPath = info.VpnActive ? "vpn" : "direct";

        if (normal is not null)
        {
            info.LocalInterface = normal.Name;
            // The first usable IPv4 address of the primary interface. It is null when that
            // interface has only IPv6 addresses.
            info.LocalAddress = normal.GetIPProperties()
                .UnicastAddresses
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a) && !a.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                .Select(a => a.ToString())
                .FirstOrDefault();
        }

        // These defaults stand when the identity lookup fails; ApplyIdentity overwrites them
        // otherwise.
        info.LocalOperator = "не определено";
        info.LocalOperatorStatus = info.VpnActive
            ? "VPN active; local operator is not queried without bypassing the VPN"
            : "no VPN; exit identity equals local public identity";

        // Only the displayed list is capped at 12. VpnInterfaces and the VPN verdict were computed
        // from all interfaces first.
        info.Interfaces = info.Interfaces.Take(12).ToList();
        return info;
    }

    /// <summary>
    /// Matches running process names by case-insensitive substring, so any name containing a
    /// pattern counts. The set merges multiple instances of one program, and the result is sorted
    /// for stable output.
    /// </summary>
    private static List<string> DetectVpnProcesses()
    {
        string[] patterns = ["happ", "hiddify", "wireguard", "openvpn", "warp", "v2ray", "sing-box", "clash", "nekobox", "nekoray"];
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                var name = process.ProcessName;
                if (patterns.Any(pattern => name.Contains(pattern, StringComparison.OrdinalIgnoreCase)))
                {
                    set.Add(name);
                }
            }
            catch
            {
                // Process might have exited or be protected.
            }
        }

        return set.OrderBy(name => name).ToList();
    }

    private static bool IsVpn(NetworkInterface ni)
    {
        // PPP and tunnel interface types count as VPN outright.
        if (ni.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel) return true;
        var text = $"{ni.Name} {ni.Description}".ToLowerInvariant();
        string[] markers = ["vpn", "tap", "tun", "wireguard", "wintun", "openvpn", "ppp", "l2tp", "sstp", "ikev2", "ipsec", "proton", "nordlynx"];
        // Substring match over the lowercased name plus description, so a marker anywhere in that
        // text counts, including inside a longer word.
        return markers.Any(text.Contains);
    }

    private static string TypeName(NetworkInterface ni)
    {
        // Wi-Fi and the Ethernet family map to fixed labels. Mobile is recognised from the enum
        // name containing Wwan or Mobile, and PPP or tunnel types become VPN/Tunnel. Anything else
        // falls back to the raw enum name.
        if (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) return "Wi-Fi";
        if (ni.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet
            or NetworkInterfaceType.Ethernet3Megabit or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx) return "Ethernet";

        var type = ni.NetworkInterfaceType.ToString();
        if (type.Contains("Wwan", StringComparison.OrdinalIgnoreCase) || type.Contains("Mobile", StringComparison.OrdinalIgnoreCase)) return "Mobile";
        if (ni.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel) return "VPN/Tunnel";
        return ni.NetworkInterfaceType.ToString();
    }

    // ─────────────────────────── Измерения ───────────────────────────

    private async Task<CheckResult> MeasureTcpAsync(string host, CancellationToken ct)
    {
        var results = new List<CheckResult>();
        // Three sequential connects with 60 ms gaps; with 6 s timeouts a dead host costs about 18
        // s here.
        for (var i = 0; i < 3; i++)
        {
            results.Add(await TcpAsync(host, 443, ct));
            await Task.Delay(60, ct);
        }

        return MergeAttempts(results, "TCP");
    }

    private async Task<CheckResult> MeasureTlsAsync(string host, string sni, CancellationToken ct)
    {
        var results = new List<CheckResult>();
        // Three full TCP-plus-handshake attempts; each one opens its own connection.
        for (var i = 0; i < 3; i++)
        {
            results.Add(await TlsAsync(host, sni, ct));
            await Task.Delay(60, ct);
        }

        return MergeAttempts(results, "TLS");
    }

    private async Task<CheckResult> MeasureHttpsAsync(string url, CancellationToken ct)
    {
        var results = new List<CheckResult>();
        // Three GETs through the shared client. Later attempts may reuse a pooled connection and
        // so measure less setup time.
        for (var i = 0; i < 3; i++)
        {
            results.Add(await HttpsAsync(url, ct));
            await Task.Delay(60, ct);
        }

        return MergeAttempts(results, "HTTPS");
    }

    private static CheckResult MergeAttempts(List<CheckResult> results, string label)
    {
        // Only successful attempts with a time contribute, sorted ascending as Percentile
        // requires. Times from failed attempts, such as a 6 s timeout, are ignored.
        var rtts = results
            .Where(result => result.Ok && result.Ms is not null)
            .Select(result => result.Ms!.Value)
            .OrderBy(value => value)
            .ToList();
        var failures = results.Count(result => !result.Ok);
        // The last attempt that has Data, else the last attempt. TCP attempts carry no Data, so
        // for TCP it is simply the third attempt.
        var representative = results.LastOrDefault(result => result.Data is not null) ?? results.LastOrDefault();

        var data = new Dictionary<string, object?>
        {
            ["attempts"] = results.Count,
            ["failures"] = failures,
            ["rtts"] = rtts,
            ["p50"] = rtts.Count == 0 ? null : Percentile(rtts, 50),
            ["p95"] = rtts.Count == 0 ? null : Percentile(rtts, 95),
            ["min"] = rtts.Count == 0 ? null : rtts.Min(),
            ["max"] = rtts.Count == 0 ? null : rtts.Max(),
        };
        // The attempt's own keys are copied after the aggregate ones, so a same-named key from the
        // attempt would replace the aggregate value.
        if (representative?.Data is { } details)
        {
            foreach (var item in details)
            {
                data[item.Key] = item.Value;
            }
        }

        // Example: attempts of 40 ms, a failure and 55 ms give rtts [40, 55]. p50 has rank ceil(1)
        // − 1 = 0, giving 40; p95 has rank ceil(1.9) − 1 = 1, giving 55. The text reads "2/3, p50
        // 40 ms, p95 55 ms".
        double? median = rtts.Count == 0 ? null : Percentile(rtts, 50);
        double? p95 = rtts.Count == 0 ? null : Percentile(rtts, 95);
        var text = rtts.Count == 0
            ? $"{results.Count - failures}/{results.Count}, нет успешных проб"
            : $"{results.Count - failures}/{results.Count}, p50 {median:F0} ms, p95 {p95:F0} ms";
        // Ok needs just one successful attempt, and Ms is the median. The error is reported only
        // when every attempt failed.
        return new CheckResult
        {
            Ok = rtts.Count > 0,
            Ms = median,
            Detail = representative?.Detail is null ? $"{label}: {text}" : $"{label}: {text}; {representative.Detail}",
            Error = rtts.Count > 0 ? null : representative?.Error,
            Data = data
        };
    }

    /// <summary>
    /// Nearest-rank percentile over an ascending list. For [10, 20, 30, 40], p50 has rank ceil(2) −
    /// 1 = 1, giving 20; p95 has rank ceil(3.8) − 1 = 3, giving 40. The clamp keeps the rank in
    /// bounds; an empty list yields 0, which callers avoid by checking Count first.
    /// </summary>
    private static double Percentile(List<double> sorted, double percentile)
    {
        if (sorted.Count == 0) return 0;

        var rank = (int)Math.Ceiling(percentile / 100.0 * sorted.Count) - 1;
        return sorted[Math.Clamp(rank, 0, sorted.Count - 1)];
    }

    private async Task<CheckResult> TcpAsync(string host, int port, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // The linked token cancels after 6 s or when the caller cancels.
            using var attempt = TimeoutToken(ct, 6);
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, attempt.Token);
            sw.Stop();
            return new CheckResult { Ok = true, Ms = sw.Elapsed.TotalMilliseconds, Detail = $"{host}:{port} открыт" };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            sw.Stop();
            // On failure Ms is the time spent until the error, e.g. about 6000 for a timeout.
            // MergeAttempts ignores it.
            return new CheckResult { Ok = false, Ms = sw.Elapsed.TotalMilliseconds, Error = ex.GetType().Name };
        }
    }

    /// <summary>
    /// Connects over TCP, then performs the TLS handshake with a callback that accepts any
    /// certificate but records the policy errors and a copy of the certificate. The handshake thus
    /// completes even for a bad certificate, its details can be reported, and the verdict is
    /// computed afterwards.
    /// </summary>
    private static async Task<CheckResult> TlsAsync(string host, string sni, CancellationToken ct)
    {
        var totalStopwatch = Stopwatch.StartNew();
        var handshakeStopwatch = new Stopwatch();
        var tcpConnectMs = 0L;
        // The copied certificate is disposed in the finally block, after every field needed has
        // been read into strings.
        X509Certificate2? cert = null;
        var policy = SslPolicyErrors.None;

        try
        {
            using var attempt = TimeoutToken(ct, 8);
            using var client = new TcpClient();
            await client.ConnectAsync(host, 443, attempt.Token);
            // TCP connect time truncated to whole milliseconds; it is kept apart from the
            // handshake time.
            tcpConnectMs = (long)totalStopwatch.Elapsed.TotalMilliseconds;

            using var ssl = new SslStream(client.GetStream(), false, (_, certificate, _, errors) =>
            {
                policy = errors;
                if (certificate is not null) cert = new X509Certificate2(certificate);
                return true;
            });

            handshakeStopwatch.Start();
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = sni,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            }, attempt.Token);
            handshakeStopwatch.Stop();

            // Valid only if the platform reported no policy errors, a certificate was captured and
            // the current UTC time lies within its validity period.
            var ok = policy == SslPolicyErrors.None && cert is not null && cert.NotAfter.ToUniversalTime() > DateTime.UtcNow && cert.NotBefore.ToUniversalTime() <= DateTime.UtcNow;
            // Ms is the handshake time alone. The TCP connect and total times are stored in Data.
            return new CheckResult
            {
                Ok = ok,
                Ms = handshakeStopwatch.Elapsed.TotalMilliseconds,
                Detail = cert is null ? "сертификат не получен" : $"{(ok ? "валиден" : "невалиден")}; {cert.Subject}; until {cert.NotAfter:yyyy-MM-dd}",
                Data = new Dictionary<string, object?>
                {
                    ["sni"] = sni,
                    ["policyErrors"] = policy.ToString(),
                    ["subject"] = cert?.Subject,
                    ["issuer"] = cert?.Issuer,
                    ["notBefore"] = cert?.NotBefore.ToUniversalTime().ToString("O"),
                    ["notAfter"] = cert?.NotAfter.ToUniversalTime().ToString("O"),
                    ["thumbprint"] = cert?.Thumbprint,
                    ["protocol"] = ssl.SslProtocol.ToString(),
                    ["cipher"] = ssl.NegotiatedCipherSuite.ToString(),
                    ["tcpConnectMs"] = tcpConnectMs,
                    ["handshakeMs"] = handshakeStopwatch.Elapsed.TotalMilliseconds,
                    ["totalMs"] = totalStopwatch.Elapsed.TotalMilliseconds
                }
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // When the handshake never started, Ms falls back to the total time, which covers the
            // failed connect.
            if (handshakeStopwatch.IsRunning) handshakeStopwatch.Stop();
            return new CheckResult
            {
                Ok = false,
                Ms = handshakeStopwatch.Elapsed.TotalMilliseconds > 0 ? handshakeStopwatch.Elapsed.TotalMilliseconds : totalStopwatch.Elapsed.TotalMilliseconds,
                Error = ex.GetType().Name,
                Detail = cert is null ? ex.Message : $"{cert.Subject}; {policy}",
                Data = new Dictionary<string, object?>
                {
                    ["sni"] = sni,
                    ["policyErrors"] = policy.ToString(),
                    ["subject"] = cert?.Subject,
                    ["issuer"] = cert?.Issuer,
                    ["notAfter"] = cert?.NotAfter.ToUniversalTime().ToString("O"),
                    ["tcpConnectMs"] = tcpConnectMs,
                    ["handshakeMs"] = handshakeStopwatch.Elapsed.TotalMilliseconds,
                    ["totalMs"] = totalStopwatch.Elapsed.TotalMilliseconds
                }
            };
        }
        finally { cert?.Dispose(); }
    }

    /// <summary>
    /// One GET that returns as soon as headers arrive, so the time excludes the body. Any status
    /// below 500 counts as reachable, e.g. 404 is Ok but 503 is not. finalUrl shows where redirects
    /// ended.
    /// </summary>
    private static async Task<CheckResult> HttpsAsync(string url, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            using var attempt = TimeoutToken(ct, 10);
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, attempt.Token);
            sw.Stop();
            var status = (int)response.StatusCode;
            return new CheckResult
            {
                Ok = status < 500,
                Ms = sw.Elapsed.TotalMilliseconds,
                Detail = $"HTTP {status} {response.ReasonPhrase}",
                Data = new Dictionary<string, object?> { ["url"] = url, ["status"] = status, ["finalUrl"] = response.RequestMessage?.RequestUri?.ToString(), ["httpVersion"] = response.Version.ToString() }
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            sw.Stop();
            return new CheckResult { Ok = false, Ms = sw.Elapsed.TotalMilliseconds, Error = ex.GetType().Name, Detail = ex.Message };
        }
    }

    /// <summary>
    /// Uses the system resolver on a worker thread, bounded by WaitAsync to 6 s. A timeout raises
    /// TimeoutException, which becomes a failed result while the lookup itself keeps running.
    /// </summary>
    private static async Task<CheckResult> DnsAsync(string domain, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var lookup = Task.Run(() => Dns.GetHostAddresses(domain), ct);
            var addresses = await lookup.WaitAsync(TimeSpan.FromSeconds(6), ct);
            sw.Stop();
            // Addresses are split by family and de-duplicated. Detail shows at most four, IPv4
            // first.
            var ipv4 = addresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).Distinct().ToList();
            var ipv6 = addresses.Where(a => a.AddressFamily == AddressFamily.InterNetworkV6).Select(a => a.ToString()).Distinct().ToList();
            return new CheckResult
            {
                Ok = addresses.Length > 0,
                Ms = sw.Elapsed.TotalMilliseconds,
                Detail = string.Join(", ", ipv4.Concat(ipv6).Take(4)),
                Data = new Dictionary<string, object?> { ["domain"] = domain, ["ipv4"] = ipv4, ["ipv6"] = ipv6, ["addresses"] = ipv4.Concat(ipv6).ToList() }
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            sw.Stop();
            return new CheckResult { Ok = false, Ms = sw.Elapsed.TotalMilliseconds, Error = ex.GetType().Name, Detail = ex.Message };
        }
    }

    /// <summary>
    /// Sends a JSON-format DNS query over HTTPS for A records. Ok requires response code 0 and at
    /// least one answer. A missing Status reads as −1, and every answer's data string is collected,
    /// whatever the record type.
    /// </summary>
    private static async Task<CheckResult> DohAsync(string domain, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            using var attempt = TimeoutToken(ct, 8);
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://1.1.1.1/dns-query?name=" + Uri.EscapeDataString(domain) + "&type=A");
            request.Headers.Accept.ParseAdd("application/dns-json");
            using var response = await Http.SendAsync(request, attempt.Token);
            // The body is capped at 128 Ki characters; a truncated body fails JSON parsing and
            // ends up as a failed result.
            var body = await ReadLimitedAsync(response, 128 * 1024, attempt.Token);
            sw.Stop();
            using var json = JsonDocument.Parse(body);
            var status = json.RootElement.TryGetProperty("Status", out var statusElement) ? statusElement.GetInt32() : -1;
            var answers = new List<string>();
            if (json.RootElement.TryGetProperty("Answer", out var nodes) && nodes.ValueKind == JsonValueKind.Array)
            {
                foreach (var node in nodes.EnumerateArray())
                    if (node.TryGetProperty("data", out var data)) answers.Add(data.GetString() ?? "");
            }

            return new CheckResult
            {
                Ok = status == 0 && answers.Count > 0,
                Ms = sw.Elapsed.TotalMilliseconds,
                Detail = $"status={status}, answers={answers.Count}",
                Data = new Dictionary<string, object?> { ["domain"] = domain, ["status"] = status, ["answers"] = answers }
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            sw.Stop();
            return new CheckResult { Ok = false, Ms = sw.Elapsed.TotalMilliseconds, Error = ex.GetType().Name, Detail = ex.Message };
        }
    }

    /// <summary>
    /// Sends four 32-byte echo requests with a 1500 ms timeout, TTL 64 and fragmentation allowed,
    /// 100 ms apart. Cancellation is checked only between pings. Ping exceptions become a failed
    /// result.
    /// </summary>
    private static async Task<CheckResult> IcmpAsync(string host, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        List<long> times = [];
        List<string> statuses = [];
        try
        {
            using var ping = new Ping();
            var buffer = new byte[32];
            for (var i = 0; i < 4; i++)
            {
                ct.ThrowIfCancellationRequested();
                var reply = await ping.SendPingAsync(host, 1500, buffer, new PingOptions(64, false));
                statuses.Add(reply.Status.ToString());
                if (reply.Status == IPStatus.Success) times.Add(reply.RoundtripTime);
                await Task.Delay(100, ct);
            }

            sw.Stop();
            // Example: three replies out of four give a loss of 100·1/4 = 25%.
            var loss = 100.0 * (4 - times.Count) / 4;
            return new CheckResult
            {
                Ok = times.Count > 0,
                Ms = times.Count > 0 ? times.Average() : null,
                Detail = times.Count > 0 ? $"потери {loss:F0}%, min/avg/max {times.Min()} / {times.Average():F0} / {times.Max()} ms" : "потери 100%, " + string.Join(",", statuses.Distinct()),
                Data = new Dictionary<string, object?> { ["sent"] = 4, ["received"] = times.Count, ["lossPct"] = loss, ["minMs"] = times.Count > 0 ? times.Min() : null, ["avgMs"] = times.Count > 0 ? times.Average() : null, ["maxMs"] = times.Count > 0 ? times.Max() : null, ["rtts"] = times.Select(value => (double)value).ToList(), ["p50"] = times.Count > 0 ? Percentile(times.Select(value => (double)value).OrderBy(value => value).ToList(), 50) : null, ["p95"] = times.Count > 0 ? Percentile(times.Select(value => (double)value).OrderBy(value => value).ToList(), 95) : null, ["statuses"] = statuses }
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            sw.Stop();
            return new CheckResult { Ok = false, Ms = sw.Elapsed.TotalMilliseconds, Error = ex.GetType().Name, Detail = ex.Message };
        }
    }

    /// <summary>
    /// Sends echo requests with TTL 1 up to MaxHops and the don't-fragment flag set. A TtlExpired
    /// reply names an intermediate router, and a Success reply means the host was reached, which
    /// ends the loop. Other statuses and per-hop exceptions are recorded as hops without an
    /// address, and the loop continues.
    /// </summary>
    private static async Task<List<Hop>> TracerouteAsync(string host, CancellationToken ct)
    {
        var result = new List<Hop>();
        using var ping = new Ping();
        var buffer = new byte[16];
        for (var ttl = 1; ttl <= MaxHops; ttl++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var reply = await ping.SendPingAsync(host, 900, buffer, new PingOptions(ttl, true));
                var ok = reply.Status == IPStatus.Success || reply.Status == IPStatus.TtlExpired;
                var hop = new Hop { Ttl = ttl, Address = ok ? reply.Address?.ToString() : null, Ms = ok ? reply.RoundtripTime : null, Status = reply.Status.ToString() };
                result.Add(hop);
                if (reply.Status == IPStatus.Success) break;
            }
            catch (Exception ex)
            {
                result.Add(new Hop { Ttl = ttl, Status = ex.GetType().Name });
            }

            await Task.Delay(60, ct);
        }

        return result;
    }

    // ─────────────────────────── Внешнее / агрегация ───────────────────────────

    private static CancellationTokenSource TimeoutToken(CancellationToken outer, int seconds)
    {
        var linked = CancellationTokenSource.CreateLinkedTokenSource(outer);
        linked.CancelAfter(TimeSpan.FromSeconds(seconds));
        return linked;
    }

    /// <summary>
    /// Asks a JSON IP-information service for ip, org, country and city. On any failure other than
    /// caller cancellation it falls back to a plain key=value trace endpoint, which supplies only
    /// ip and a location code (stored as country). Returns null when both fail. A response that
    /// parses but lacks fields gives nulls rather than triggering the fallback.
    /// </summary>
    private async Task<Dictionary<string, object?>?> GetPublicIdentityAsync(CancellationToken ct)
    {
        try
        {
            using var attempt = TimeoutToken(ct, 8);
            using var response = await Http.GetAsync("https://ipinfo.io/json", attempt.Token);
            var body = await ReadLimitedAsync(response, 64 * 1024, attempt.Token);
            using var json = JsonDocument.Parse(body);
            var root = json.RootElement;
            return new Dictionary<string, object?>
            {
                ["ip"] = root.TryGetProperty("ip", out var ip) ? ip.GetString() : null,
                ["org"] = root.TryGetProperty("org", out var org) ? org.GetString() : null,
                ["country"] = root.TryGetProperty("country", out var country) ? country.GetString() : null,
                ["city"] = root.TryGetProperty("city", out var city) ? city.GetString() : null
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            try
            {
                using var attempt = TimeoutToken(ct, 6);
                using var response = await Http.GetAsync("https://1.1.1.1/cdn-cgi/trace", attempt.Token);
                var body = await ReadLimitedAsync(response, 16 * 1024, attempt.Token);
                // Splits the body into lines and each line at its first '='. A duplicate key makes
                // ToDictionary throw, and the fallback then returns null.
                var data = body.Split('\n').Select(line => line.Split('=', 2)).Where(parts => parts.Length == 2).ToDictionary(parts => parts[0], parts => parts[1]);
                return new Dictionary<string, object?> { ["ip"] = data.GetValueOrDefault("ip"), ["country"] = data.GetValueOrDefault("loc") };
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Copies the exit identity into NetworkInfo, splitting a leading AS-number word off the org
    /// text. When the lookup failed, only a note is appended and the defaults from CollectNetwork
    /// stay.
    /// </summary>
    private static void ApplyIdentity(NetworkInfo network, Dictionary<string, object?>? identity)
    {
        if (identity is null)
        {
            network.Detection += "; public identity unavailable";
            return;
        }

        network.ExitIp = identity.GetValueOrDefault("ip") as string;
        network.PublicIp = network.ExitIp;
        network.ExitOperator = identity.GetValueOrDefault("org") as string;
        network.Operator = network.ExitOperator;                        // ipinfo одновременно даёт и оператора, и ASN.
        if (!string.IsNullOrWhiteSpace(network.ExitOperator))
        {
            var parts = network.ExitOperator.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var asn = parts.FirstOrDefault();
            // Any first word starting with AS, in any letter case, is treated as the ASN. Org text
            // without one leaves Asn unset and keeps the whole string as the operator name.
            if (asn is not null && asn.StartsWith("AS", StringComparison.OrdinalIgnoreCase))
            {
                network.ExitAsn = asn;                                  // "AS31201 MTU-net" → ASN отдельно, ...
                network.Asn = asn;
                network.ExitOperator = network.ExitOperator[asn.Length..].Trim(); //            ...остальное — имя.
                network.Operator = network.ExitOperator;
            }
        }

        network.Country = identity.GetValueOrDefault("country") as string;
        network.City = identity.GetValueOrDefault("city") as string;
        // Compares the exit IP with the service's own fixed addresses. A match means traffic
        // leaves through the service, which BuildSummary treats like an active VPN.
        network.ExitIsNorvabex = network.ExitIp is "203.0.113.20" or "203.0.113.10" or "203.0.113.30";
        network.IdentityScope = "exit";

        if (!network.VpnActive)
        {
            // Без VPN локальная публичная идентичность = выходная, отдельно не определяем.
            network.LocalOperator = network.ExitOperator;
            network.LocalOperatorStatus = "no VPN; exit identity equals local public identity";
            network.MeasurementPath = "direct";
        }
        else
        {
            // VPN: определение локального оператора потребовало бы обойти VPN. Не делаем.
            network.LocalOperator = "не определено";
            network.LocalOperatorStatus = "VPN active; local operator is not queried without bypassing the VPN";
            // MeasurementPath distinguishes a VPN that exits through the service's own address
            // from any other VPN.
            network.MeasurementPath = network.ExitIsNorvabex ? "vpn-exit-norvabex" : "vpn";
        }

        if (network.ExitIsNorvabex)
        {
            network.Detection += "; exit IP is a NORVABEX address";
        }
    }

    /// <summary>
    /// Reads at most limit characters (UTF-16 chars, not bytes) in chunks of up to 4096 and
    /// silently drops the rest. For example, 128 Ki allows up to 32 full chunks. The reader
    /// disposes the response stream.
    /// </summary>
    private static async Task<string> ReadLimitedAsync(HttpResponseMessage response, int limit, CancellationToken ct)
    {
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream, Encoding.UTF8, false, 1024, false);
        var buffer = new char[Math.Min(limit, 4096)];
        var builder = new StringBuilder();
        while (builder.Length < limit)
        {
            var read = await reader.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, limit - builder.Length)), ct);
            if (read == 0) break;
            builder.Append(buffer, 0, read);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Groups probe results from all samples by target name and check. It sums attempts and
    /// failures, pools every individual RTT, and computes min, p50, p95 and max per group, sorted
    /// by target, then check.
    /// </summary>
    private static List<LatencyStat> BuildLatency(Report report)
    {
        var values = new Dictionary<(string Target, string Check), (List<double> Rtts, int Attempts, int Failures)>();
        foreach (var sample in report.Samples)
        {
            foreach (var target in sample.Targets)
            {
                Add(target.Name, "tcp", target.Tcp443);
                Add(target.Name, "tls", target.Tls);
                Add(target.Name, "https", target.Https);
                Add(target.Name, "icmp", target.Icmp);
            }
        }

        return values.Select(item =>
        {
            var sorted = item.Value.Rtts.OrderBy(value => value).ToList();
            return new LatencyStat
            {
                Target = item.Key.Target,
                Check = item.Key.Check,
                Attempts = item.Value.Attempts,
                Failures = item.Value.Failures,
                Min = sorted.Count == 0 ? null : sorted.Min(),
                P50 = sorted.Count == 0 ? null : Percentile(sorted, 50),
                P95 = sorted.Count == 0 ? null : Percentile(sorted, 95),
                Max = sorted.Count == 0 ? null : sorted.Max()
            };
        }).OrderBy(stat => stat.Target).ThenBy(stat => stat.Check).ToList();

        // The accumulator is a value tuple, so changes apply to a local copy and must be written
        // back to the dictionary at the end.
        void Add(string target, string check, CheckResult? result)
        {
            var key = (target, check);
            if (!values.TryGetValue(key, out var accumulator)) accumulator = ([], 0, 0);
            var details = result?.Data;
            // Merged TCP, TLS and HTTPS results give attempts = 3, ICMP gives sent = 4, and
            // anything else counts as 1. A missing result counts as one attempt and one failure.
            var attempts = details?.GetValueOrDefault("attempts") as int? ?? details?.GetValueOrDefault("sent") as int? ?? 1;
            var failures = details?.GetValueOrDefault("failures") as int? ?? (details?.GetValueOrDefault("sent") is int sent && details.GetValueOrDefault("received") is int received ? Math.Max(0, sent - received) : result?.Ok == true ? 0 : 1);
            // Both MergeAttempts and IcmpAsync store rtts as List<double>, so every raw probe time
            // is pooled, not only the per-sample median.
            var rtts = details?.GetValueOrDefault("rtts") as List<double>;
            if (rtts is not null)
            {
                accumulator.Rtts.AddRange(rtts);
            }
            else if (result?.Ok == true)
            {
                if (result.Ms is not null)
                {
                    accumulator.Rtts.Add(result.Ms.Value);
                }
            }

            accumulator.Attempts += attempts;
            accumulator.Failures += failures;
            values[key] = accumulator;
        }
    }

    /// <summary>
    /// Flattens samples into one point per target per sample, holding each check's Ok flag and Ms
    /// for charting over time.
    /// </summary>
    private static List<TimelinePoint> BuildTimeline(Report report)
    {
        var result = new List<TimelinePoint>();
        foreach (var sample in report.Samples)
        {
            foreach (var target in sample.Targets)
            {
                result.Add(new TimelinePoint
                {
                    Utc = sample.Utc,
                    Target = target.Name,
                    VpnActive = sample.VpnActive,
                    TcpOk = target.Tcp443?.Ok == true,
                    TlsOk = target.Tls?.Ok == true,
                    HttpsOk = target.Https?.Ok == true,
                    IcmpOk = target.Icmp?.Ok == true,
                    TcpMs = target.Tcp443?.Ms,
                    TlsMs = target.Tls?.Ms,
                    HttpsMs = target.Https?.Ms,
                    IcmpMs = target.Icmp?.Ms
                });
            }
        }

        return result;
    }

    private static Summary BuildSummary(Report report)
    {
        // Per sample: five checks per target (DNS, TCP, TLS, HTTPS, ICMP), one per domain, one per
        // control and one for DoH; traceroute is not counted. Three targets, five domains and
        // three controls give 15 + 5 + 3 + 1 = 24.
        var summary = new Summary { Checks = report.Samples.Sum(s => s.Targets.Count * 5 + s.Domains.Count + s.Controls.Count + 1) };
        foreach (var s in report.Samples)
        {
            summary.Failures.AddRange(s.Failures);
            summary.Warnings.AddRange(s.Warnings);
        }

        // Repeats across samples collapse, so Failures.Count is the number of distinct failing
        // checks, not of occurrences.
        summary.Failures = summary.Failures.Distinct().ToList();
        summary.Warnings = summary.Warnings.Distinct().ToList();
        // Broader than any single sample flag: a matching process or an exit IP equal to one of
        // the service's addresses also marks the run as over VPN and lowers confidence.
        var vpnActive = report.Network.VpnActive || report.Network.VpnClientProcesses.Count > 0 || report.Samples.Any(sample => sample.VpnActive) || report.Network.ExitIsNorvabex;
        summary.VpnActive = vpnActive;
        summary.MeasurementConfidence = vpnActive ? "low" : "normal";
        // With no completed sample, e.g. a run stopped during the first one, the status is stopped
        // and no limitations are added.
        if (report.Samples.Count == 0)
        {
            summary.Status = "stopped";
            return summary;
        }

        // A target counts as reachable when TCP and HTTPS both succeeded in the same sample, in
        // any sample.
        var anyTargetReachable = report.Samples.Any(sample => sample.Targets.Any(target => target.Tcp443?.Ok == true && target.Https?.Ok == true));
        summary.DirectConfirmation = !vpnActive && anyTargetReachable;

        // No reachable target means failed. Otherwise any failure means degraded, and with none
        // the status is inconclusive over VPN or ok on a direct path. Warnings never change the
        // status.
        if (!anyTargetReachable)
        {
            summary.Status = "failed";
        }
        else if (vpnActive)
        {
            summary.Status = summary.Failures.Count > 0 ? "degraded" : "inconclusive";
        }
        else
        {
            summary.Status = summary.Failures.Count > 0 ? "degraded" : "ok";
        }

        if (vpnActive)
        {
            summary.Limitations.Add("Активный VPN/Happ: результаты отражают путь через VPN, а не сеть оператора; прямой доступ к серверам не подтверждён.");
            summary.Limitations.Add("Публичный IP — это выходной IP VPN; локальный оператор и локальный ASN не определяются без обхода VPN.");
        }

        if (report.Network.ExitIsNorvabex)
        {
            summary.Limitations.Add("Выходной IP совпадает с адресом NORVABEX — проверка идёт через наш сервис/VPN, а не напрямую из сети оператора.");
        }

        if (report.Network.VpnClientProcesses.Count > 0)
        {
            summary.Limitations.Add("Обнаружен VPN-клиент: " + string.Join(", ", report.Network.VpnClientProcesses) + ". Отключите Happ для основной диагностики.");
        }

        // Turns the low-RTT warnings from EvaluateTarget into a note that a local tunnel or proxy
        // may be answering.
        if (summary.Warnings.Any(warning => warning.StartsWith("tcp-low-rtt:") || warning.StartsWith("icmp-zero-rtt:")))
        {
            summary.Limitations.Add("Обнаружены аномально низкие RTT (0–1 мс). Это может быть локальный перехват VPN/TUN или прокси, а не задержка до удалённого сервера.");
        }

        if (summary.Warnings.Any(warning => warning.StartsWith("traceroute-vpn:")))
        {
            summary.Limitations.Add("Traceroute выполнен через VPN и не отражает маршрут сети оператора.");
        }

        // Distinct guards against the same note being added twice.
        summary.Limitations = summary.Limitations.Distinct().ToList();
        return summary;
    }

    /// <summary>
    /// Posts the report JSON with a 15 s limit. Returns the success flag and the status code plus
    /// up to 4096 characters of body. Every exception, cancellation included, is returned as a
    /// failed tuple rather than thrown.
    /// </summary>
    public static async Task<(bool Ok, string Detail)> UploadAsync(string json, CancellationToken ct)
    {
        try
        {
            using var attempt = TimeoutToken(ct, 15);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(UploadUrl, content, attempt.Token);
            var body = await ReadLimitedAsync(response, 4096, attempt.Token);
            return (response.IsSuccessStatusCode, $"HTTP {(int)response.StatusCode} {body}".Trim());
        }
        catch (Exception ex)
        {
            return (false, ex.GetType().Name + ": " + ex.Message);
        }
    }
}
