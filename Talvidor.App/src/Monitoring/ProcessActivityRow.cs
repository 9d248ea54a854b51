using System.Windows.Media;
using Talvidor.App.Common;

namespace Talvidor.App.Monitoring;

public sealed record ProcessActivityRow(string Name, ImageSource? Icon, double CpuPercent, long MemoryBytes)
{
    /// <summary>
    /// Values above zero but under half a percent would round to 0%, so they show as "&lt;1%" to
    /// keep them distinct from true idle, which shows as 0%.
    /// </summary>
    public string CpuText => CpuPercent is > 0 and < 0.5 ? "<1%" : $"{CpuPercent:0}%";
    public string MemoryText => Display.Bytes(MemoryBytes);
}
