/*
 * Reads and changes one driver setting on the base profile through NVAPI driver-settings calls
 * loaded from nvapi64.dll in the system directory. A lazily built Api resolves the function
 * pointers once per process. Each operation opens its own Session, which creates and loads a
 * settings session, resolves the base profile, and destroys the session on dispose. Writes compare
 * the current value with the caller's expected value before any set, delete or save. Change
 * serialises writers across processes with a named global mutex, while Preview never saves its
 * session.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Talvidor.Lifecycle;
using Microsoft.Win32.SafeHandles;
using System.IO;

namespace Talvidor.App.Actions;

internal sealed class NativeNvidiaDrsApi : INvidiaDrsApi
{
    /// <summary>
    /// The profile name is read as up to 2048 UTF-16 characters from byte 4, and a flag from byte
    /// 4104, so the buffer must cover both.
    /// </summary>
    private const int ProfileSize = 4116;
    /// <summary>
    /// Besides the id and current value, readers take fields at 4104, 4108, 4112, 4116 and 4120 of
    /// this buffer.
    /// </summary>
    internal const int SettingSize = 12320;
    internal const int SettingIdOffset = 4100;
    internal const int CurrentValueOffset = 8220;
    /// <summary>
    /// Lazy runs the constructor once on first use; if it throws, Lazy caches that exception, so a
    /// missing driver fails every later call the same way.
    /// </summary>
    private static readonly Lazy<Api> Driver = new(() => new Api());

    public NvidiaDrsValue Read()
    {
        using var session = new Session(Driver.Value);
        return session.Read();
    }

    public NvidiaDrsValue Preview(NvidiaDrsValue expected, uint value)
    {
        using var session = new Session(Driver.Value);
        // Compare-then-act: if the value moved since the caller read it, nothing is prepared.
        if (session.Read() != expected) throw new InvalidOperationException("NVIDIA profile changed before target preparation.");
        using var setting = Buffer(SettingSize);
        // Only the id and current value are written; every other field stays zero from the
        // NativeBuffer constructor.
        Marshal.WriteInt32(setting.DangerousGetHandle(), SettingIdOffset, unchecked((int)NvidiaDrsSetting.SettingId));
        Marshal.WriteInt32(setting.DangerousGetHandle(), CurrentValueOffset, unchecked((int)value));
        // Save is never called here, so the change lives only in this session and is discarded
        // when the session is destroyed.
        Check(session.Api.SetSetting(session.Handle, session.Profile, setting.DangerousGetHandle()), "prepare power-management target in an unsaved session");
        var current = session.Read();
        // The re-read must show exactly the requested custom value; for example, asking for 1
        // while the driver reports 0 throws.
        if (!current.Exists || current.Location != 0 || current.CurrentPredefined || current.CurrentValue != value)
            throw new InvalidOperationException("NVIDIA driver did not prepare the exact requested custom preference.");
        return current;
    }

    internal object ReadDiagnostics()
    {
        using var session = new Session(Driver.Value);
        // 414112 = 4112 + 100 × 4100, room for a header plus 100 entries of 4100 bytes each.
        using var available = Buffer(414112);
        // Passed in as the capacity of 100 entries; the call may overwrite it with the reported
        // count.
        uint availableCount = 100;
        int availableStatus = session.Api.AvailableValues(NvidiaDrsSetting.SettingId, ref availableCount, available.DangerousGetHandle());
        int globalStatus = session.Api.CurrentGlobal(session.Handle, out var global);
        // The header words at 4, 8 and 12 are read whatever the status; values are taken from 4112
        // + 4100 × i, so a count of 3 reads offsets 4112, 8212 and 12312.
        return new
        {
            Base = Read(session.Profile),
            GlobalStatus = globalStatus,
            Global = globalStatus == 0 ? Read(global) : null,
            AvailableStatus = availableStatus,
            AvailableCount = availableCount,
            AvailableValueCount = U32(available.DangerousGetHandle(), 4),
            SettingType = U32(available.DangerousGetHandle(), 8),
            DefaultValue = U32(available.DangerousGetHandle(), 12),
            AvailableValues = availableStatus == 0 ? Enumerable.Range(0, (int)Math.Min(availableCount, 100)).Select(i => U32(available.DangerousGetHandle(), 4112 + 4100 * i)).ToArray() : Array.Empty<uint>()
        };

        // Unlike Session.Read, this records the raw statuses and never throws, so a failed profile
        // still yields a diagnostic object.
        object Read(IntPtr profile)
        {
            using var name = Buffer(ProfileSize);
            int profileStatus = session.Api.ProfileInfo(session.Handle, profile, name.DangerousGetHandle());
            using var setting = Buffer(SettingSize);
            int settingStatus = session.Api.GetSetting(session.Handle, profile, NvidiaDrsSetting.SettingId, setting.DangerousGetHandle());
            var ptr = setting.DangerousGetHandle();
            return new
            {
                ProfileStatus = profileStatus,
                ProfileName = Marshal.PtrToStringUni(name.DangerousGetHandle() + 4, 2048)?.TrimEnd('\0'),
                SettingStatus = settingStatus,
                SettingId = U32(ptr, SettingIdOffset),
                SettingType = U32(ptr, 4104),
                SettingLocation = U32(ptr, 4108),
                CurrentPredefined = U32(ptr, 4112),
                PredefinedValid = U32(ptr, 4116),
                PredefinedValue = U32(ptr, 4120),
                CurrentValue = U32(ptr, CurrentValueOffset)
            };
        }
    }

    public void Change(NvidiaDrsValue expected, NvidiaDrsValue desired)
    {
        // The name is global, so processes in other sessions contend for the same lock.
        using var mutex = new Mutex(false, @"Global\TALVIDOR.NvidiaDrs.PreferredPstate.v1");
        bool owned = false;
        try { owned = mutex.WaitOne(TimeSpan.FromSeconds(15)); }
        catch (AbandonedMutexException) { owned = true; }
        // After 15 seconds without the lock, no session is opened and nothing is written.
        if (!owned) throw new TimeoutException("Another NVIDIA setting operation is running.");
        try { ChangeLocked(expected, desired); }
        finally { if (owned) mutex.ReleaseMutex(); }
    }

    private static void ChangeLocked(NvidiaDrsValue expected, NvidiaDrsValue desired)
    {
        using var session = new Session(Driver.Value);
        // Compare-then-act: a mismatch stops before any set, delete or save.
        if (session.Read() != expected) throw new InvalidOperationException("NVIDIA profile changed before write; no write was made.");
        // Only a value that exists at location 0 and is not predefined is written; any other
        // desired state deletes the setting from the base profile instead.
        if (desired.Exists && desired.Location == 0 && !desired.CurrentPredefined)
        {
            using var setting = Buffer(SettingSize);
            Marshal.WriteInt32(setting.DangerousGetHandle(), SettingIdOffset, unchecked((int)NvidiaDrsSetting.SettingId));
            Marshal.WriteInt32(setting.DangerousGetHandle(), CurrentValueOffset, unchecked((int)desired.CurrentValue));
            Check(session.Api.SetSetting(session.Handle, session.Profile, setting.DangerousGetHandle()), "set power management");
        }
        else Check(session.Api.DeleteSetting(session.Handle, session.Profile, NvidiaDrsSetting.SettingId), "remove power-management override");
        // If the set or delete throws, Save is never reached and the session is destroyed unsaved.
        Check(session.Api.Save(session.Handle), "save power management");
    }

    internal IReadOnlyDictionary<uint, string> ReadBaseProfileSettingsForEvidence()
    {
        using var session = new Session(Driver.Value);
        var capture = new SortedDictionary<uint, string>();
        // The 4096 cap bounds the loop even if the driver never signals an end.
        for (uint index = 0; index < 4096; index++)
        {
            using var setting = Buffer(SettingSize);
            // One setting is requested per index; count is in/out.
            uint count = 1;
            int status = session.Api.EnumSettings(session.Handle, session.Profile, index, ref count, setting.DangerousGetHandle());
            // Status -7, or success with zero settings returned, ends the enumeration with what
            // has been captured.
            if (status == -7 || (status == 0 && count == 0)) return capture;
            Check(status, "enumerate base-profile settings for verification");
            if (count != 1) throw new InvalidOperationException("Unexpected NVIDIA setting enumeration count.");
            var bytes = new byte[SettingSize];
            Marshal.Copy(setting.DangerousGetHandle(), bytes, 0, bytes.Length);
            // Each setting is stored as the Base64 of its full raw buffer keyed by id; the sorted
            // dictionary keeps ids in ascending order.
            if (!capture.TryAdd(U32(setting.DangerousGetHandle(), SettingIdOffset), Convert.ToBase64String(bytes)))
                throw new InvalidOperationException("Duplicate NVIDIA base-profile setting identity.");
        }
        // Reached only when all 4096 indexes returned a setting.
        throw new InvalidOperationException("NVIDIA profile exceeds the bounded verification limit.");
    }
    private sealed class Api
    {
        private readonly IntPtr _module;
        internal readonly CreateSession Create;
        internal readonly SessionCall Destroy, Load, Save;
        internal readonly GetProfile BaseProfile, CurrentGlobal;
        internal readonly AvailableValues AvailableValues;
        internal readonly ProfileCall ProfileInfo, SetSetting;
        internal readonly GetSetting GetSetting;
        internal readonly EnumSettings EnumSettings;
        internal readonly DeleteSetting DeleteSetting;
        internal Api()
        {
            if (!OperatingSystem.IsWindows() || !Environment.Is64BitProcess) throw new InvalidOperationException("NVIDIA settings require a 64-bit Windows process.");
            // Loading by full system-directory path rather than by bare name.
            if (!NativeLibrary.TryLoad(Path.Combine(Environment.SystemDirectory, "nvapi64.dll"), out _module)) throw new InvalidOperationException("The installed NVIDIA NVAPI driver is unavailable.");
            // Every other entry point is obtained through this exported lookup by numeric id.
            var query = Marshal.GetDelegateForFunctionPointer<QueryInterface>(NativeLibrary.GetExport(_module, "nvapi_QueryInterface"));
            // Initialize runs before the other pointers are resolved; a non-zero status aborts
            // construction.
            Check(Get<Initialize>(0x0150E828, query)(), "initialize NVAPI");
            Create = Get<CreateSession>(0x0694D52E, query);
            Destroy = Get<SessionCall>(0xDAD9CFF8, query);
            Load = Get<SessionCall>(0x375DBD6B, query);
            Save = Get<SessionCall>(0xFCBC7E14, query);
            BaseProfile = Get<GetProfile>(0xDA8466A0, query);
            ProfileInfo = Get<ProfileCall>(0x61CD6FD6, query);
            CurrentGlobal = Get<GetProfile>(0x617BFF9F, query);
            AvailableValues = Get<AvailableValues>(0x2EC39F90, query);
            GetSetting = Get<GetSetting>(0x73BF8338, query);
            SetSetting = Get<ProfileCall>(0x577DD202, query);
            DeleteSetting = Get<DeleteSetting>(0xE4A26362, query);
            EnumSettings = Get<EnumSettings>(0xAE3039DA, query);
        }
        /// <summary>
        /// A zero pointer from the lookup throws rather than building a delegate for it.
        /// </summary>
        internal static T Get<T>(uint id, QueryInterface query) where T : Delegate
        {
            var ptr = query(id);
            if (ptr == IntPtr.Zero) throw new InvalidOperationException("The NVIDIA driver does not expose the required public DRS API.");
            return Marshal.GetDelegateForFunctionPointer<T>(ptr);
        }
    }
    private sealed class Session : IDisposable
    {
        internal readonly Api Api;
        internal readonly IntPtr Handle, Profile;
        internal Session(Api api)
        {
            Api = api;
            Check(api.Create(out Handle), "create settings session");
            // The constructor throwing means Dispose will never run, so the created handle is
            // destroyed here before rethrowing.
            try { Check(api.Load(Handle), "load driver settings"); Check(api.BaseProfile(Handle, out Profile), "resolve base profile"); }
            catch { api.Destroy(Handle); throw; }
        }
        internal NvidiaDrsValue Read()
        {
            using var name = Buffer(ProfileSize);
            Check(Api.ProfileInfo(Handle, Profile, name.DangerousGetHandle()), "read base profile identity");
            // A null conversion becomes an empty name.
            var profileName = Marshal.PtrToStringUni(name.DangerousGetHandle() + 4, 2048)?.TrimEnd('\0') ?? "";
            uint profilePredefined = unchecked((uint)Marshal.ReadInt32(name.DangerousGetHandle(), 4104));
            using var setting = Buffer(SettingSize);
            int status = Api.GetSetting(Handle, Profile, NvidiaDrsSetting.SettingId, setting.DangerousGetHandle());
            // Status -160 is treated as the setting being absent: a fixed value whose final flag
            // is false is returned instead of throwing.
            if (status == -160) return new(profileName, profilePredefined, NvidiaDrsSetting.SettingId, 0, 3, true, false, null, 0, false);
            Check(status, "read power management");
            var ptr = setting.DangerousGetHandle();
            // Offset 4116 of the setting buffer holds the flag saying whether a predefined value exists.
            bool predefinedExists = Marshal.ReadInt32(ptr, 4116) != 0;
            // The predefined value is null whenever its flag word is zero.
            return new(profileName, profilePredefined, U32(ptr, SettingIdOffset), U32(ptr, 4104), U32(ptr, 4108), U32(ptr, 4112) != 0, predefinedExists, predefinedExists ? U32(ptr, 4120) : null, U32(ptr, CurrentValueOffset), true);
        }
        /// <summary>
        /// Destroy does not save; only an explicit Save call commits changes.
        /// </summary>
        public void Dispose() => Api.Destroy(Handle);
    }
    private sealed class NativeBuffer : SafeHandleZeroOrMinusOneIsInvalid
    {
        internal NativeBuffer(int size) : base(true)
        {
            SetHandle(Marshal.AllocHGlobal(size));
            // Zero-filled so unwritten fields reach the driver as zero.
            Marshal.Copy(new byte[size], 0, handle, size);
            // The first word is the size ORed with 0x00010000; for SettingSize, 12320 | 65536 =
            // 77856.
            Marshal.WriteInt32(handle, size | 0x00010000);
        }
        /// <summary>
        /// Frees the unmanaged memory allocated in the constructor.
        /// </summary>
        protected override bool ReleaseHandle() { Marshal.FreeHGlobal(handle); return true; }
    }
    private static uint U32(IntPtr p, int offset) => unchecked((uint)Marshal.ReadInt32(p, offset));
    private static NativeBuffer Buffer(int size) => new(size);
    /// <summary>
    /// Any non-zero status throws and carries the status code in the message.
    /// </summary>
    private static void Check(int status, string action) { if (status != 0) throw new InvalidOperationException($"NVIDIA could not {action} (NVAPI status {status}). No success is assumed; saved recovery data is retained."); }
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr QueryInterface(uint id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Initialize();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int CreateSession(out IntPtr session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SessionCall(IntPtr session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetProfile(IntPtr session, out IntPtr profile);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int ProfileCall(IntPtr session, IntPtr profile, IntPtr data);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int AvailableValues(uint id, ref uint count, IntPtr data);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetSetting(IntPtr session, IntPtr profile, uint id, IntPtr data);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int EnumSettings(IntPtr session, IntPtr profile, uint index, ref uint count, IntPtr data);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DeleteSetting(IntPtr session, IntPtr profile, uint id);
}
