using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Channels;
using Talvidor.App;
using Talvidor.App.Actions;
using Talvidor.App.Controls;
using Talvidor.App.Monitoring;
using Velopack;
using WpfButton = System.Windows.Controls.Button;
using WpfCanvas = System.Windows.Controls.Canvas;
using WpfGrid = System.Windows.Controls.Grid;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace Talvidor.App;

/// <summary>
/// The app's navigation sections.
/// </summary>
public enum Section{Overview,Optimize,Connection,Drivers,History,Settings,Games,Hardware}
