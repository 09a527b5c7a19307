using System.Collections.Generic;

namespace FenviRa;

public sealed record TargetSpec(string Name, string Value, string Kind, string Sni, string Url);

/// <summary>
/// Equality compares the lists by reference, not by their contents.
/// </summary>
public sealed record VpnSnapshot(bool VpnActive, List<string> Clients, string ConnectionType, List<string> Interfaces);
