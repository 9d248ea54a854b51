/*
 * Implements optimization settings for per-user DWORD toggles in the registry, the active power
 * plan, and startup entries in the current user's Run key. Each setting stores its state as a
 * string: Read returns it, Describe turns it into a label, and Write takes the expected string and
 * a new one. Write reads the setting again and throws if it differs from the expected string, so a
 * stale view never overwrites a change made elsewhere. The string "absent" stands for a missing
 * registry value, and writing it deletes the value. OptimizationPolicy holds the rules for which
 * startup apps are disabled automatically and when a DNS candidate counts as faster.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Talvidor.App.Monitoring;
using Microsoft.Win32;

namespace Talvidor.App.Actions;

sealed class UserDwordSetting(string key,string title,string path,string name,int defaultValue):IOptimizationSetting
{
 public string Key=>key; public string Title=>title;
 /// <summary>
 /// The value name is matched case-insensitively, and a missing key or value reads as "absent". Any
 /// kind other than DWORD, or any number other than 0 or 1, throws instead of being reported.
 /// </summary>
 public string Read(){using RegistryKey? k=Registry.CurrentUser.OpenSubKey(path);if(k is null||!k.GetValueNames().Contains(name,StringComparer.OrdinalIgnoreCase))return "absent";if(k.GetValueKind(name)!=RegistryValueKind.DWord||k.GetValue(name) is not int v||v is not (0 or 1))throw new InvalidOperationException("Unsupported Windows value; kept unchanged.");return v.ToString();}
 /// <summary>
 /// For "absent", the label uses the default passed in, so GameMode's 1 gives "Windows default
 /// (On)". Any value other than "absent" or "1" displays as Off.
 /// </summary>
 public string Describe(string value)=>value=="absent"?$"Windows default ({(defaultValue==1?"On":"Off")})":value=="1"?"On":"Off";
 /// <summary>
 /// The target is validated before the expected check. CreateSubKey creates a missing path, and
 /// DeleteValue with false does not throw if the value is already gone.
 /// </summary>
 public void Write(string expected,string value){if(value is not ("absent" or "0" or "1"))throw new InvalidOperationException("Unsupported value.");if(Read()!=expected)throw new InvalidOperationException("Setting changed before write; kept unchanged.");using RegistryKey k=Registry.CurrentUser.CreateSubKey(path);if(value=="absent")k.DeleteValue(name,false);else k.SetValue(name,int.Parse(value),RegistryValueKind.DWord);k.Flush();}
 /// <summary>
 /// Game Mode treats a missing value as on, while Recording below treats it as off.
 /// </summary>
 public static UserDwordSetting GameMode()=>new("game-mode","Game Mode",@"Software\Microsoft\GameBar","AutoGameModeEnabled",1);
 public static UserDwordSetting Recording()=>new("recording","Background recording",@"Software\Microsoft\Windows\CurrentVersion\GameDVR","HistoricalCaptureEnabled",0);
}

sealed class PowerSetting:IOptimizationSetting
{
 [DllImport("powrprof.dll")]static extern uint PowerSetActiveScheme(nint root,ref Guid scheme);
 public string Key=>"power"; public string Title=>"Power settings";
 public string Read()=>Monitoring.WindowsSettingsReader.ReadActivePowerPlan()?.Id.ToString()??throw new InvalidOperationException("Power plan unavailable.");
 /// <summary>
 /// Guid.Parse throws on any string that is not a GUID.
 /// </summary>
 public string Describe(string value)=>Guid.Parse(value)==PowerPlanInfo.HighPerformance?"High performance":Guid.Parse(value)==PowerPlanInfo.Balanced?"Balanced":"Power plan "+value;
 /// <summary>
 /// The target is parsed before the expected check, so a malformed value throws before anything
 /// changes. A nonzero result from PowerSetActiveScheme becomes a Win32Exception carrying that
 /// code.
 /// </summary>
 public void Write(string expected,string value){Guid scheme=Guid.Parse(value);if(Read()!=expected)throw new InvalidOperationException("Power plan changed before write.");uint result=PowerSetActiveScheme(0,ref scheme);if(result!=0)throw new System.ComponentModel.Win32Exception(unchecked((int)result));}
 /// <summary>
 /// Returns true only for Online, so both Offline and Unknown line status count as not on AC power.
 /// </summary>
 internal static bool OnAcPower=>System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus==System.Windows.Forms.PowerLineStatus.Online;
}

sealed class StartupSetting(string name,string runPath,Func<IReadOnlyList<StartupEntry>> readEntries):IOptimizationSetting
{
 internal const string RunPath=@"Software\Microsoft\Windows\CurrentVersion\Run";
 internal StartupSetting(string name):this(name,RunPath,Monitoring.StartupAppsReader.Read) {}
 /// <summary>
 /// Base64 of the UTF-8 name lets any value name follow the "startup:" prefix, and ActiveNames
 /// decodes it back.
 /// </summary>
 public string Key=>"startup:"+Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(name));
 public string Title=>"Startup · "+name;
 /// <summary>
 /// Produces the same JSON shape as Read, so a reviewed entry can be compared with the live value.
 /// It returns null for entries that are not user-registry String or ExpandString values.
 /// </summary>
 internal static string? ReviewedState(StartupEntry entry)=>entry.Source is StartupSource.UserRegistry && entry.RegistrySnapshot is {Kind:RegistryValueKind.String or RegistryValueKind.ExpandString} snapshot? JsonSerializer.Serialize(new Value(snapshot.Command,snapshot.Kind)):null;
 internal static HashSet<string> ActiveNames(IEnumerable<OptimizationChange> history)
 {
  var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // [8..] skips the eight-character "startup:" prefix. The strict decoder throws on invalid bytes,
  // and bad Base64, bad UTF-8 or an empty name all become InvalidDataException.
  foreach(var change in history.Where(c=>c.CanRestore && c.Key.StartsWith("startup:",StringComparison.Ordinal)))
   try{var name=new System.Text.UTF8Encoding(false,true).GetString(Convert.FromBase64String(change.Key[8..]));if(name.Length==0)throw new InvalidDataException("Saved startup name is empty.");names.Add(name);}
   catch(Exception ex) when(ex is FormatException or System.Text.DecoderFallbackException)
   {throw new InvalidDataException("Saved startup restore information is invalid. Existing backups were kept; resolve history before applying startup changes.",ex);}
  return names;
 }
 /// <summary>
 /// DoNotExpandEnvironmentNames keeps the %VAR% text of ExpandString values. Because of that, the
 /// stored command and its kind round-trip unchanged through Write.
 /// </summary>
 public string Read(){using RegistryKey? k=Registry.CurrentUser.OpenSubKey(runPath);if(k is null||!k.GetValueNames().Contains(name,StringComparer.OrdinalIgnoreCase))return "absent";RegistryValueKind kind=k.GetValueKind(name);if(kind is not (RegistryValueKind.String or RegistryValueKind.ExpandString))throw new InvalidOperationException("Unsupported startup entry.");return JsonSerializer.Serialize(new Value((string?)k.GetValue(name,"",RegistryValueOptions.DoNotExpandEnvironmentNames)??"",kind));}
 public string Describe(string value)=>value=="absent"?"Disabled at sign-in":"Enabled at sign-in";
 public void Write(string expected,string value)
 {
  if(Read()!=expected)throw new InvalidOperationException("Startup entry changed before write.");
  // Only disabling is gated here: exactly one user-registry entry with this name must exist and be
  // selectable. SingleOrDefault throws if several match, and restoring skips this check.
  if(value=="absent" && readEntries().SingleOrDefault(e=>e.Source==StartupSource.UserRegistry && e.ValueName.Equals(name,StringComparison.OrdinalIgnoreCase)) is not {CanSelect:true })
   throw new InvalidOperationException("Startup entry is protected or no longer supported.");
  // The entry is read again because it may have changed while readEntries ran.
  if(Read()!=expected)throw new InvalidOperationException("Startup entry changed during eligibility review; no change was made.");
  using RegistryKey k=Registry.CurrentUser.CreateSubKey(runPath);
  if(value=="absent")k.DeleteValue(name,false);
  else{var v=JsonSerializer.Deserialize<Value>(value)??throw new InvalidDataException("Missing startup backup.");if(v.Kind is not (RegistryValueKind.String or RegistryValueKind.ExpandString))throw new InvalidDataException("Invalid startup backup.");k.SetValue(name,v.Command,v.Kind);}
  k.Flush();
 }
 private sealed record Value(string Command,RegistryValueKind Kind);
}

static class OptimizationPolicy
{
 /// <summary>
 /// A null executable path becomes an empty name, which never matches any of the three file names.
 /// </summary>
 internal static bool AutoDisable(StartupEntry app)=> app.CanSelect && app.Source==StartupSource.UserRegistry && Path.GetFileName(app.ExecutablePath??"").ToLowerInvariant() is "steam.exe" or "epicgameslauncher.exe" or "spotify.exe";
 /// <summary>
 /// All of at least 6 candidate lookups must succeed. The candidate then wins if the current server
 /// failed any lookup, or if it is faster by max(2 ms, 15%). For example, a current time of 20 ms
 /// needs the candidate under 17 ms, and 10 ms needs it under 8 ms.
 /// </summary>
 internal static bool DnsImproves(int attempted,int succeeded,double? candidateMs,int currentSucceeded,double? currentMs)=>attempted>=6 && succeeded==attempted && candidateMs is not null && (currentSucceeded<attempted || currentMs is not null && candidateMs.Value+Math.Max(2,currentMs.Value*.15)<currentMs.Value);
}
