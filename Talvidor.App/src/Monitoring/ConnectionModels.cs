namespace Talvidor.App.Monitoring;

/// <summary>
/// Overall connection status shown to the user.
/// </summary>
public enum ConnectionState{Checking,Online,Attention,Offline,Paused}
/// <summary>
/// CouldNotCheck is separate from Cancelled so a failed check is not shown as a user stop.
/// </summary>
public enum StepStatus{Waiting,Checking,Complete,CouldNotCheck,Cancelled}

/// <summary>
/// One run of connection diagnostics: ping statistics against the test server, DNS lookups against
/// the adapter's primary server, and the traffic seen while measuring. Loss is 100 when no ping
/// could be counted.
/// </summary>
public sealed record DiagnosticsResult(
    DateTime MeasuredAt,
    int Sent,
    int Received,
    double? MedianMs,
    double? JitterMs,
    double LossPercent,
    double? DnsMedianMs,
    int DnsSucceeded,
    int DnsTotal,
    NetworkSnapshot Network,
    double? CurrentTrafficMbps);
