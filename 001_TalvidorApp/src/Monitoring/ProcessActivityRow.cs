using System.Windows.Media;
using Talvidor.App.Common;

namespace Talvidor.App.Monitoring;

public sealed record ProcessActivityRow(string Name, ImageSource? Icon, double CpuPercent, long MemoryBytes)
{
    /// <summary>
    /// Values under half a percent would round to 0%, so they show as "&lt;1%" to keep them
    /// distinct from true idle.
    /// </summary>
    public string CpuText => CpuPercent < 0.5 ? "<1%" : $"{CpuPercent:0}%";
    public string MemoryText => Display.Bytes(MemoryBytes);
}
