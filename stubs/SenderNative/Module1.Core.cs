// Stand-in for the native sender engine (SenderNative): SQ strings, devices, native buffers,
// exception_ptr helpers and the log. Strings and devices live in unmanaged memory with a retain
// count, as the engine's SQ objects do; a device's details sit in a side table under its id.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal static unsafe partial class Module1
{
    internal const int SQObjectTypeString = 2;

    /// <summary>Set to 1 to turn off the virtual machine capture check for later checks.</summary>
    public static int vmCaptureTestWouldFail;

    static readonly object nativeLock = new object();

    // ---- strings ----

    /// <summary>Copies the C string (length 0: up to its NUL) into a new SQ string.</summary>
    public static _SQString* SQStringWithCString(sbyte* cString, int length)
    {
        if (cString == null)
        {
            return null;
        }
        if (length <= 0)
        {
            while (cString[length] != 0) length++;
        }
        var str = (_SQString*)Marshal.AllocHGlobal(sizeof(_SQString));
        str->type = SQObjectTypeString;
        str->refCount = 1;
        str->cString = (sbyte*)Marshal.AllocHGlobal(length + 1);
        Buffer.MemoryCopy(cString, str->cString, length, length);
        str->cString[length] = 0;
        return str;
    }

    public static sbyte* SQStringCString(_SQString* str)
    {
        return str == null ? null : str->cString;
    }

    public static _SQString* ToNativeString(string value)
    {
        if (value == null)
        {
            return null;
        }
        fixed (byte* b = Encoding.UTF8.GetBytes(value + "\0"))
        {
            return SQStringWithCString((sbyte*)b, 0);
        }
    }

    public static string FromNativeString(_SQString* str)
    {
        if (str == null || str->type != SQObjectTypeString)
        {
            return null;
        }
        return Utf8((IntPtr)str->cString);
    }

    static string Utf8(IntPtr cString)
    {
        int length = 0;
        while (((byte*)cString)[length] != 0) length++;
        return Encoding.UTF8.GetString((byte*)cString, length);
    }

    public static void SQObjectRelease(void* obj)
    {
        var str = (_SQString*)obj;
        if (str == null || --str->refCount > 0)
        {
            return;
        }
        if (str->type == SQObjectTypeString)
        {
            Marshal.FreeHGlobal((IntPtr)str->cString);
        }
        Marshal.FreeHGlobal((IntPtr)str);
    }

    /// <summary>Frees a char buffer the engine handed out.</summary>
    public static void DeleteArray(void* array)
    {
        if (array != null) Marshal.FreeHGlobal((IntPtr)array);
    }

    /// <summary>
    /// Copies the struct bit for bit and changes no reference count, unlike copying a C++
    /// std::exception_ptr, which makes the target share ownership of the source's exception object.
    /// </summary>
    public static void __ExceptionPtrCopy(std.exception_ptr* target, std.exception_ptr* source)
    {
        *target = *source;
    }

    /// <summary>
    /// Only resets the target to its default value and releases nothing, unlike destroying a C++
    /// std::exception_ptr, which drops its share of the exception object and frees that object with
    /// the last share.
    /// </summary>
    public static void __ExceptionPtrDestroy(std.exception_ptr* target)
    {
        *target = default(std.exception_ptr);
    }

    // ---- devices ----

    internal sealed class DeviceInfo
    {
        public string Identifier = Guid.NewGuid().ToString();
        public string Name = "";
        public string DisplayName = "";
        public string IPAddress = "";
        public int DeviceType;
        public string Password;
        public bool HasPin;
        public bool IsAudioEnabled = true;
        public bool IsRecent;
        public bool IsActive = true;
        public bool SupportsYouTube;
        public int AudioPort;
        public bool SpecificConnect = true;
        public bool SSPQueryFailed;
        public int Connected;
        public int Connecting;
        public string SavedPassword;
    }

    static readonly Dictionary<int, DeviceInfo> devices = new Dictionary<int, DeviceInfo>();
    static int nextDeviceId;

    internal static DeviceInfo Info(__APDevice* device)
    {
        lock (nativeLock)
        {
            return devices[device->id];
        }
    }

    public static __APDevice* APDeviceCreate()
    {
        var device = (__APDevice*)Marshal.AllocHGlobal(sizeof(__APDevice));
        lock (nativeLock)
        {
            device->refCount = 1;
            device->id = ++nextDeviceId;
            devices[device->id] = new DeviceInfo();
        }
        return device;
    }

    public static __APDevice* APDeviceRetain(__APDevice* device)
    {
        if (device != null)
        {
            lock (nativeLock) device->refCount++;
        }
        return device;
    }

    public static void APDeviceRelease(__APDevice* device)
    {
        if (device == null)
        {
            return;
        }
        lock (nativeLock)
        {
            if (--device->refCount > 0)
            {
                return;
            }
            devices.Remove(device->id);
        }
        Marshal.FreeHGlobal((IntPtr)device);
    }

    /// <summary>Two devices are equal when they name the same receiver.</summary>
    public static int APDeviceEquals(__APDevice* a, __APDevice* b)
    {
        if (a == null || b == null)
        {
            return a == b ? 1 : 0;
        }
        return Info(a).Identifier == Info(b).Identifier ? 1 : 0;
    }

    public static _SQString* APDeviceGetIdentifier(__APDevice* device)
    {
        return Borrow("id" + device->id, Info(device).Identifier);
    }

    public static int APDeviceIsConnected(__APDevice* device) { return Info(device).Connected; }
    public static _SQString* APDeviceGetName(__APDevice* device) { return Borrow("name" + device->id, Info(device).Name); }
    public static _SQString* APDeviceGetDisplayName(__APDevice* device) { return Borrow("displayName" + device->id, Info(device).DisplayName); }
    public static void APDeviceSetDisplayName(__APDevice* device, _SQString* name) { Info(device).DisplayName = FromNativeString(name); }
    public static _SQString* APDeviceGetIPAddress(__APDevice* device) { return Borrow("address" + device->id, Info(device).IPAddress); }
    public static int APDeviceGetDeviceType(__APDevice* device) { return Info(device).DeviceType; }
    public static int APDeviceIsAudioEnabled(__APDevice* device) { return Info(device).IsAudioEnabled ? 1 : 0; }
    public static int APDeviceIsRecent(__APDevice* device) { return Info(device).IsRecent ? 1 : 0; }
    public static int APDeviceIsActive(__APDevice* device) { return Info(device).IsActive ? 1 : 0; }
    public static int APDeviceGetAudioPort(__APDevice* device) { return Info(device).AudioPort; }
    public static int APDeviceHasPin(__APDevice* device) { return Info(device).HasPin ? 1 : 0; }
    public static int APDeviceSSPQueryFailed(__APDevice* device) { return Info(device).SSPQueryFailed ? 1 : 0; }
    public static int APDeviceGetSpecificConnect(__APDevice* device) { return Info(device).SpecificConnect ? 1 : 0; }
    public static int APDeviceIsConnecting(__APDevice* device) { return Info(device).Connecting; }

    // Strings handed out by getters stay owned by the engine: each slot keeps its latest one.
    static readonly Dictionary<string, IntPtr> borrowedStrings = new Dictionary<string, IntPtr>();

    internal static _SQString* Borrow(string slot, string value)
    {
        _SQString* str = ToNativeString(value);
        lock (nativeLock)
        {
            IntPtr old;
            if (borrowedStrings.TryGetValue(slot, out old))
            {
                SQObjectRelease((void*)old);
            }
            borrowedStrings[slot] = (IntPtr)str;
        }
        return str;
    }

    internal static sbyte* BorrowCString(string slot, string value)
    {
        return SQStringCString(Borrow(slot, value ?? ""));
    }

    // ---- log ----

    static _SQLogLevel logLevel = _SQLogLevel.SQLOG_LEVEL_INFO;
    static string logFolder = AppDomain.CurrentDomain.BaseDirectory;

    internal static string OutputFolder
    {
        get { return logFolder; }
        set { Directory.CreateDirectory(value); logFolder = value; }
    }

    public static void SQLogUpdateLevel(_SQLogLevel level)
    {
        logLevel = level;
    }

    /// <summary>Appends one line to Ditto.log in the output folder when level passes the filter.</summary>
    public static void SQLog(_SQLogLevel level, sbyte* tag, int file, int line, sbyte* message, int flags)
    {
        Log(level, tag == null ? "" : Utf8((IntPtr)tag), message == null ? "" : Utf8((IntPtr)message));
    }

    internal static void Log(_SQLogLevel level, string tag, string message)
    {
        if (level < logLevel)
        {
            return;
        }
        string text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level.ToString().Replace("SQLOG_LEVEL_", "")[0] + "/" + tag + ": " + message + Environment.NewLine;
        lock (nativeLock)
        {
            File.AppendAllText(Path.Combine(logFolder, "Ditto.log"), text);
        }
    }

    public static void APRFSetUseQAEndpoints(bool useQAEndpoints)
    {
        Log(_SQLogLevel.SQLOG_LEVEL_INFO, "APRF", "Use QA endpoints: " + useQAEndpoints);
    }
}
