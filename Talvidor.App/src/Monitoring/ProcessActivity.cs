using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Talvidor.App.Common;
using Talvidor.App.Monitoring.Native;
using System.Windows.Media.Imaging;
using Talvidor.Lifecycle;

namespace Talvidor.App.Monitoring;

/// <summary>Task Manager's Processes section: per-application totals, sampled while visible.</summary>
public sealed class ProcessActivity {
	private readonly Dispatcher _dispatcher;
	// CPU baseline per process ID: processor time and the clock tick it was read at.
	private readonly Dictionary<int, (TimeSpan Cpu, long ClockTick)> _previous = [];
	private readonly Dictionary<string, (string Label, ImageSource? Icon)> _identity = new(StringComparer.OrdinalIgnoreCase);
	private readonly Func<List<ProcessActivityRow>> _sample;
	private CancellationTokenSource? _run;
	/// <summary>The loop's lifetime.</summary>
	internal Task Completion { get; private set; } = Task.CompletedTask;

	public ObservableCollection<ProcessActivityRow> Rows { get; } = [];

	public ProcessActivity(Dispatcher dispatcher) {
		_dispatcher = dispatcher;
		_sample = Sample;
	}

	internal ProcessActivity(Dispatcher dispatcher, Func<List<ProcessActivityRow>> sample) : this(dispatcher) => _sample = sample;

	public void Start() {
		if (_run is not null) return;
		_run = new CancellationTokenSource();
		CancellationTokenSource run = _run;
		CancellationToken token = run.Token;
		// Each activation owns its run; the loop answers to ITS token alone.
		Completion = Task.Run(async () => {
			try {
				try {
					// Each activation owns its timer. The first sample is taken at once, then every tick.
					using PeriodicTimer cadence = new(TimeSpan.FromSeconds(2));
					bool first = true;
					do {
						List<ProcessActivityRow> rows;
						lock (_previous) {
							token.ThrowIfCancellationRequested();
							// A new run starts without baselines, so every process reads 0% on the
							// first sample rather than against a stale reading from an earlier
							// activation.
							if (first) _previous.Clear();
							first = false;
							rows = _sample();
						}
						// A sample already past its check must still not publish after cancellation.
						token.ThrowIfCancellationRequested();
						await _dispatcher.InvokeAsync(() => {
							// A stopped or superseded run may still have a queued publish; only
							// the current, uncancelled run may replace the rows.
							if (token.IsCancellationRequested || !ReferenceEquals(_run, run)) return;
							Rows.Clear();
							foreach (ProcessActivityRow row in rows) Rows.Add(row);
						}, DispatcherPriority.Background, token);
					} while (await cadence.WaitForNextTickAsync(token).ConfigureAwait(false));
				} catch (OperationCanceledException) when (token.IsCancellationRequested) {
					// Stopped: the expected end of the loop.
				} catch (Exception exception) {
					CrashLog.Write(exception);
					// Retire this run so a later Start() can begin a fresh one.
					_ = _dispatcher.InvokeAsync(() => {
						// Only clears the field if no newer run has replaced it meanwhile.
						if (ReferenceEquals(_run, run)) _run = null;
					});
				}
			} finally {
				run.Dispose();
			}
		});
	}

	/// <summary>Cancels the current run; the loop disposes its own token source when it ends.</summary>
	public void Stop() {
		// Clearing _run first lets Start() begin a fresh run at once, while the old loop winds
		// down on its own token.
		CancellationTokenSource? run = _run;
		_run = null;
		if (run is null) return;
		// The loop's finally may already have disposed this source.
		try { run.Cancel(); } catch (ObjectDisposedException) { /* the loop already ended and disposed it */ }
	}

	/// <summary>
	/// The loop already holds this lock; the reentrant monitor lets both paths share the baselines
	/// safely.
	/// </summary>
	private List<ProcessActivityRow> Sample() { lock (_previous) return SampleLocked(); }

	private List<ProcessActivityRow> SampleLocked() {
		int session = Process.GetCurrentProcess().SessionId;
		long now = Stopwatch.GetTimestamp();
		int cpus = Environment.ProcessorCount;
		// Sampled per process, aggregated per process name.
		var occurrences = new Dictionary<string, (double Cpu, long Memory, string? ImagePath)>(StringComparer.OrdinalIgnoreCase);
		var seen = new HashSet<int>();
		foreach (Process process in Process.GetProcesses()) {
			using (process) try {
					// Only this session's processes outside the denylist.
					if (process.SessionId != session || Hidden.Contains(process.ProcessName)) continue;
					TimeSpan cpu = process.TotalProcessorTime;
					long memory = process.PrivateMemorySize64;
					seen.Add(process.Id);
					// 0% on a process's first sample: there is no baseline yet.
					double share = 0;
					if (_previous.TryGetValue(process.Id, out var before)) {
						double seconds = (double)(now - before.ClockTick) / Stopwatch.Frequency;
						// Share of the whole machine: 2 s of processor time over 2 s of wall clock
						// on 8 processors gives 2 / 2 / 8 * 100 = 12.5%.
						if (seconds > 0) share = Math.Max(0, (cpu - before.Cpu).TotalSeconds / seconds / cpus * 100);
					}
					// The baseline is refreshed on every sample, so the next share covers only the
					// interval since this read.
					_previous[process.Id] = (cpu, now);
					string occurrenceKey = process.ProcessName;
					string identity = ImagePath(process.Id) ?? process.ProcessName;
					var credited = occurrences.GetValueOrDefault(occurrenceKey);
					// First occurrence supplies the row's path (and so its identity); co-named ones aggregate.
					occurrences[occurrenceKey] = (credited.Cpu + share, credited.Memory + memory, credited.ImagePath ?? identity);
					// Exited mid-sample, or access was denied.
				} catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or NotSupportedException) { }
		}
		// Baselines of processes that are gone are dropped.
		foreach (int stale in _previous.Keys.Where(id => !seen.Contains(id)).ToList()) _previous.Remove(stale);
		return occurrences
			.OrderByDescending(g => g.Value.Cpu).ThenByDescending(g => g.Value.Memory).Take(6)
			.Select(g => {
				// ImagePath is never null here: every entry is written with credited.ImagePath ??
				// identity, and identity falls back to the process name.
				var (label, icon) = Identity(g.Key, g.Value.ImagePath!);
				return new ProcessActivityRow(label, icon, g.Value.Cpu, g.Value.Memory);
			}).ToList();
	}

	private (string Label, ImageSource? Icon) Identity(string processName, string path) {
		// Keyed on the image path, or on the process name when no path could be read, so co-named
		// processes from different files cache separately.
		if (_identity.TryGetValue(path, out var cached)) return cached;
		string label = processName;
		ImageSource? icon = null;
		try {
			// Absence is a RESULT here: most processes carry no FileDescription.
			if (File.Exists(path)) {
				string? description = FileVersionInfo.GetVersionInfo(path).FileDescription;
				// Long descriptions are ignored so the label stays short; the process name is kept
				// instead.
				if (!string.IsNullOrWhiteSpace(description) && description.Length <= 40) label = description.Trim();
				icon = IconFromFile(path);
			}
		} catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { }
		// Cached forever, keyed on the image path.
		_identity[path] = (label, icon);
		return (label, icon);
	}

	/// <summary>The file's associated icon as a frozen bitmap. Null is the honest answer for an icon
	/// that cannot be read.</summary>
	internal static ImageSource? IconFromFile(string path) {
		try {
			using System.Drawing.Icon? icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
			if (icon is null) return null;
			// Converted to premultiplied BGRA and copied into a fresh bitmap so the result no
			// longer depends on the icon handle disposed below, and can be frozen for use across
			// threads.
			FormatConvertedBitmap raw = new(Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()), PixelFormats.Pbgra32, null, 0);
			int stride = raw.PixelWidth * 4;
			byte[] pixels = new byte[stride * raw.PixelHeight];
			raw.CopyPixels(pixels, stride, 0);
			BitmapSource bitmap = BitmapSource.Create(raw.PixelWidth, raw.PixelHeight, 96, 96, PixelFormats.Pbgra32, null, pixels, stride);
			bitmap.Freeze();
			return bitmap;
		} catch (Exception exception) when (exception is ArgumentException or IOException or ExternalException) {
			return null;
		}
	}

	/// <summary>The process's image path from a real read, or null.</summary>
	private static string? ImagePath(int processId) {
		// Limited-information access is enough for the image name.
		nint process = NativeMethods.OpenProcess(0x1000 /* PROCESS_QUERY_LIMITED_INFORMATION */, false, processId);
		if (process == IntPtr.Zero) return null;
		try {
			char[] buffer = new char[1024];
			uint size = (uint)buffer.Length;
			// On success size is rewritten to the characters written, excluding the terminator.
			return NativeMethods.QueryFullProcessImageNameW(process, 0, buffer, ref size) ? new string(buffer, 0, (int)size) : null;
		} finally {
			NativeMethods.CloseHandle(process);
		}
	}

	private static readonly HashSet<string> Hidden = new(StringComparer.OrdinalIgnoreCase) {
		"Idle", "System", "Registry", "Memory Compression", "csrss", "dwm", "winlogon", "fontdrvhost",
		"smss", "sihost", "ctfmon", "conhost", "RuntimeBroker", "svchost", "taskhostw", "dllhost",
		"ApplicationFrameHost", "TextInputHost", "StartMenuExperienceHost", "ShellExperienceHost",
		"SearchHost", "LockApp", "SystemSettingsBroker"
	};
}

public sealed class ScanStep(string title, string detail, string icon) : ObservableObject {
	private StepStatus _status;
	public string Title { get; } = title;
	public string Detail { get; } = detail;
	public string Icon { get; } = icon;

	public StepStatus Status {
		get => _status;
		set {
			if (SetField(ref _status, value)) {
				OnPropertyChanged(nameof(StatusText));
				OnPropertyChanged(nameof(Badge));
				OnPropertyChanged(nameof(IsActive));
			}
		}
	}

	// The running checklist item's animation keys off the status transition.
	public bool IsActive => Status == StepStatus.Checking;

	public string StatusText => Status switch {
		StepStatus.Checking => "Checking",
		StepStatus.Complete => "Complete",
		StepStatus.CouldNotCheck => "Could not check",
		StepStatus.Cancelled => "Cancelled",
		_ => "Queued"
	};

	public Controls.BadgeKind Badge => Status switch {
		StepStatus.Checking => Controls.BadgeKind.Busy,
		StepStatus.Complete => Controls.BadgeKind.Success,
		StepStatus.CouldNotCheck => Controls.BadgeKind.Warning,
		_ => Controls.BadgeKind.Queued
	};
}
