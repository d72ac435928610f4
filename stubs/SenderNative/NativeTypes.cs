// Stand-in for the native sender engine (SenderNative): the native structs and enums that the
// managed wrappers in SenderManaged hold pointers to. The real engine is C++ linked into the
// assembly; here each struct is a plain C# struct kept in unmanaged memory, and what the engine
// keeps behind it lives in the Module1 side tables (see Module1.*.cs).
using System.Runtime.InteropServices;

/// <summary>An SQ object string: the first int is the type tag (2 = string).</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct _SQString
{
    public int type;
    public int refCount;
    public sbyte* cString;
}

/// <summary>A receiver; its name, address and state are in Module1's device table under id.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct __APDevice
{
    public int refCount;
    public int id;
}

[StructLayout(LayoutKind.Sequential)]
public struct _DTSenderController { public int id; }

[StructLayout(LayoutKind.Sequential)]
public struct _DTConfigController { public int id; }

[StructLayout(LayoutKind.Sequential)]
public struct _APVideoWindowsCapture { public int type; public int displayIndex; public long hwnd; public int renderCursor; }

[StructLayout(LayoutKind.Sequential)]
public struct _APAudioWinCapture { public int enabled; }

[StructLayout(LayoutKind.Sequential)]
public struct _APNetworkClient { public int id; }

[StructLayout(LayoutKind.Sequential)]
public unsafe struct _DTBranding
{
    public _SQString* bannerData;
    public _SQString* brandName;
    public _SQString* color;
    public _SQString* logoData;
}

[StructLayout(LayoutKind.Sequential)]
public struct HWND__ { public int unused; }

[StructLayout(LayoutKind.Sequential)]
public struct HMONITOR__ { public int unused; }

[StructLayout(LayoutKind.Sequential)]
public struct HDC__ { public int unused; }

[StructLayout(LayoutKind.Sequential)]
public struct tagRECT
{
    public int left;
    public int top;
    public int right;
    public int bottom;
}

public enum _SQLogLevel
{
    SQLOG_LEVEL_VERBOSE,
    SQLOG_LEVEL_DEBUG,
    SQLOG_LEVEL_INFO,
    SQLOG_LEVEL_WARNING,
    SQLOG_LEVEL_ERROR,
}

namespace Zaltefen.Native
{
    /// <summary>One application window record of the native application list.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct APApplication
    {
        public int processID;
        public _SQString* name;
        public _SQString* windowName;
        public long icon;
        public long hwnd;
        public int childCount;
        public APApplication* children;
    }
}

/// <summary>One pipeline stage of a native stats report.</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct _DTStatsReportNode
{
    public _SQString* label;
    public float sendBytesPerSecond, sendFramesPerSecond, encoderSubmissionsPerSecond, captureEnqueuesPerSecond, captureDequeuesPerSecond;
    public float recvBytesPerSecond, recvFramesPerSecond, announcesPerSecond, decodesPerSecond;
    public ulong grabScreenLatency, scaleLatency, colorConvertLatency, encodeLatency, queueLatency, grabScreenToEncodeLatency, grabScreenToQueueLatency;
    public ulong decryptLatency, announceLatency, decodeLatency, decryptAnnounceLatency, decryptDecodeLatency, encryptLatency, transmitLatency, grabScreenToTransmitLatency;
    public int frameLifetimeSnapshotCount;
    public ulong* frameLifetimeSnapshot;
    public ulong frameLifetimeSnapshotIndex;
}

/// <summary>A native stats report: local time, CPU usage, PTP figures and the stage nodes.</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct _DTStatsReport
{
    public ulong localTimeSeconds, localTimeMicroseconds, localTimestamp;
    public float cpuUsage;
    public int hasPTP;
    public long ptpDrift, ptpTravelTime;
    public int nodeCount;
    public _DTStatsReportNode* nodes;
}

public unsafe delegate void DTHandler(void* context);
public unsafe delegate void DTDeviceHandler(void* context, __APDevice* device);
public unsafe delegate void DTIntHandler(void* context, int value);
public unsafe delegate void DTBoolHandler(void* context, bool value);
public unsafe delegate void DTStringHandler(void* context, _SQString* value);
public unsafe delegate void DTErrorHandler(void* context, int errorType, __APDevice* device);
public unsafe delegate void DTNotificationHandler(void* context, _SQString* title, _SQString* message, int tag);
public unsafe delegate void DTMediaHandler(void* context, double rate, double duration, double position);
public unsafe delegate void DTStatsHandler(void* context, _DTStatsReport* report);
public unsafe delegate void DTQueryHandler(void* context, _SQString* address, int connectionType, _SQString* friendlyName);

/// <summary>What the sender controller calls back; each takes the context given at creation.</summary>
public struct _DTSenderControllerCallbacks
{
    public DTDeviceHandler didConnect, didDisconnect, wantsPassword;
    public DTErrorHandler displayError;
    public DTStringHandler lostContent, negotiationsError, statsCaptureUUID;
    public DTBoolHandler notificationResponse;
    public DTHandler annotationWindowDidEscape, audioDeviceListChanged, vadDeviceAdded, vadDeviceRemoved, mediaFinishedPlaying;
    public DTStatsHandler statsReport;
    public DTIntHandler statusChanged, mediaError, finishedResolvingYouTubeLink;
    public DTNotificationHandler showNotification;
    public DTMediaHandler mediaUpdated;
}

/// <summary>What the config controller calls back for room queries.</summary>
public struct _DTConfigControllerCallbacks
{
    public DTIntHandler configFailed;
    public DTHandler configSucceeded;
    public DTDeviceHandler verifiedDevice;
    public DTBoolHandler finishedQueries;
    public DTQueryHandler queryFailed, querySucceeded;
}
