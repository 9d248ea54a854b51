/*
 * Graphics vendor values; Unknown is the zero default.
 */
namespace Talvidor.App.Monitoring;
public enum GpuVendor{Unknown,Nvidia,Amd,Intel}
