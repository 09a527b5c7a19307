/*
 * Data shapes for a network measurement report. Two immutable records describe inputs (a target to
 * probe and a VPN snapshot), and mutable classes with public setters hold the results. A Report
 * nests one NetworkInfo, per-sample SampleResults, report-level target, domain, control, latency
 * and timeline lists, and a Summary. DNS, TCP, TLS, HTTPS, ICMP and DoH outcomes share the
 * CheckResult shape. Non-nullable strings and lists start empty, so a new object has no null
 * collections, while nullable members are the ones that may be absent.
 */
using System.Collections.Generic;

namespace FenviRa;

/// <summary>
/// As a positional record its properties are init-only, and two specs with equal values compare
/// equal; its fields mirror TargetResult's first four strings, while Url appears there only on
/// ControlResult.
/// </summary>
public sealed record TargetSpec(string Name, string Value, string Kind, string Sni, string Url);

/// <summary>
/// The record itself is immutable, but its two lists are not, so their contents can still change
/// after construction.
/// </summary>
public sealed record VpnSnapshot(bool VpnActive, List<string> Clients, string ConnectionType, List<string> Interfaces);

public sealed class Report
{
    public string Mode { get; set; } = "";
    public string StartedUtc { get; set; } = "";
    public string FinishedUtc { get; set; } = "";
    public double DurationSeconds { get; set; }
    public NetworkInfo Network { get; set; } = new();
    /// <summary>
    /// Each sample carries its own Targets, Domains and Controls lists, separate from the
    /// report-level lists below; nothing in these types keeps the two in step.
    /// </summary>
    public List<SampleResult> Samples { get; set; } = [];
    public List<TargetResult> Targets { get; set; } = [];
    public List<DomainResult> Domains { get; set; } = [];
    public List<ControlResult> Controls { get; set; } = [];
    public List<LatencyStat> Latency { get; set; } = [];
    public List<TimelinePoint> Timeline { get; set; } = [];
    public Summary Summary { get; set; } = new();
}

public sealed class NetworkInfo
{
    public string Detection { get; set; } = "";
    public string ConnectionType { get; set; } = "";
    public string MeasurementPath { get; set; } = "";
    public string? LocalInterface { get; set; }
    public string? LocalAddress { get; set; }
    public string? LocalOperator { get; set; }
    public string LocalOperatorStatus { get; set; } = "";
    public string? PublicIp { get; set; }
    public string? Asn { get; set; }
    public string? Operator { get; set; }
    public string? ExitIp { get; set; }
    public string? ExitAsn { get; set; }
    public string? ExitOperator { get; set; }
    public string? Country { get; set; }
    public string? City { get; set; }
    public string? IdentityScope { get; set; }
    public bool VpnActive { get; set; }
    public bool ExitIsNorvabex { get; set; }
    public List<InterfaceInfo> Interfaces { get; set; } = [];
    public List<string> VpnInterfaces { get; set; } = [];
    public List<string> VpnClientProcesses { get; set; } = [];
}

public sealed class InterfaceInfo
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Type { get; set; } = "";
    public string Status { get; set; } = "";
    public List<string> Addresses { get; set; } = [];
    public List<string> Gateways { get; set; } = [];
}

public sealed class SampleResult
{
    public string Utc { get; set; } = "";
    public string ConnectionType { get; set; } = "";
    public bool VpnActive { get; set; }
    public List<TargetResult> Targets { get; set; } = [];
    public List<DomainResult> Domains { get; set; } = [];
    public List<ControlResult> Controls { get; set; } = [];
    /// <summary>
    /// Doh is non-nullable and starts as a new CheckResult, unlike the per-target checks, so every
    /// sample has one even if it is never filled in.
    /// </summary>
    public CheckResult Doh { get; set; } = new();
    public List<string> Failures { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
}

public sealed class TargetResult
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Sni { get; set; } = "";
    /// <summary>
    /// Each check is nullable, so a target can leave a check out entirely instead of reporting it
    /// as failed.
    /// </summary>
    public CheckResult? Dns { get; set; }
    public CheckResult? Tcp443 { get; set; }
    public CheckResult? Tls { get; set; }
    public CheckResult? Https { get; set; }
    public CheckResult? Icmp { get; set; }
    public List<Hop>? Traceroute { get; set; }
}

public sealed class DomainResult
{
    public string Domain { get; set; } = "";
    public CheckResult? Dns { get; set; }
}

public sealed class ControlResult
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public CheckResult? Https { get; set; }
}

public sealed class CheckResult
{
    public bool Ok { get; set; }
    public double? Ms { get; set; }
    public string? Detail { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Values are typed as object, so a serializer must handle whatever runtime types are stored
    /// here.
    /// </summary>
    public Dictionary<string, object?>? Data { get; set; }
}

public sealed class Hop
{
    public int Ttl { get; set; }
    public string? Address { get; set; }
    /// <summary>
    /// This timing is a whole-number long, whereas CheckResult timings are fractional doubles.
    /// </summary>
    public long? Ms { get; set; }
    public string Status { get; set; } = "";
}

public sealed class LatencyStat
{
    public string Target { get; set; } = "";
    public string Check { get; set; } = "";
    public int Attempts { get; set; }
    public int Failures { get; set; }
    /// <summary>
    /// The statistics are nullable, so an entry can keep its Attempts and Failures counts without
    /// any timing figures.
    /// </summary>
    public double? Min { get; set; }
    public double? P50 { get; set; }
    public double? P95 { get; set; }
    public double? Max { get; set; }
}

public sealed class TimelinePoint
{
    /// <summary>
    /// Timestamps here and elsewhere are plain strings, not DateTime, so their format is set by the
    /// code that fills them.
    /// </summary>
    public string Utc { get; set; } = "";
    public string Target { get; set; } = "";
    public bool VpnActive { get; set; }
    public bool TcpOk { get; set; }
    public bool TlsOk { get; set; }
    public bool HttpsOk { get; set; }
    public bool IcmpOk { get; set; }
    /// <summary>
    /// Each timing is nullable alongside its bool flag, so a point can record an outcome without a
    /// duration.
    /// </summary>
    public double? TcpMs { get; set; }
    public double? TlsMs { get; set; }
    public double? HttpsMs { get; set; }
    public double? IcmpMs { get; set; }
}

public sealed class Summary
{
    /// <summary>
    /// Status and MeasurementConfidence are free strings with no enum limiting their values.
    /// </summary>
    public string Status { get; set; } = "";
    public string MeasurementConfidence { get; set; } = "";
    public int Checks { get; set; }
    public bool VpnActive { get; set; }
    public bool DirectConfirmation { get; set; }
    public List<string> Failures { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
    public List<string> Limitations { get; set; } = [];
    public List<string> Notes { get; set; } = [];
}
