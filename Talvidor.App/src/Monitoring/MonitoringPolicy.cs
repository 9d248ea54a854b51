namespace Talvidor.App.Monitoring;

/// <summary>Decides when process enumeration is worth its cost.</summary>
internal static class MonitoringPolicy
{
    /// <summary>
    /// Processes are sampled only while the window is loaded, visible and not minimized,
    /// and sampling is live and not paused.
    /// </summary>
    internal static bool ShouldSampleProcesses(bool loaded, bool visible, bool minimized, bool live, bool paused) =>
        loaded && visible && !minimized && live && !paused;
}
