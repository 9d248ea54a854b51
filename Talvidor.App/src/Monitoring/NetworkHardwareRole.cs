/*
 * Classifies network hardware as physical or virtual, with Unknown as the default.
 */
using Microsoft.Win32;

namespace Talvidor.App.Monitoring;

public enum NetworkHardwareRole { Unknown, Physical, Virtual }
