using System;
using System.Collections.Generic;

using System.Runtime.InteropServices;


using System.Runtime.CompilerServices;
using Zaltefen;
namespace DittoNative
{
	/// <summary>
	/// One performance sample: local time, CPU usage and one node per pipeline stage; it starts
	/// with an empty node array rather than null.
	/// </summary>
	public class StatsReport
    {
		private ulong localTimeSeconds;
		private ulong localTimeMicroseconds;
		private ulong localTimestamp;
		private float cpuUsage;
		private StatsReportNode[] nodes;

		public StatsReport()
        {
            localTimeSeconds = 0;
            localTimeMicroseconds = 0;
            localTimestamp = 0;
            cpuUsage = 0.0f;
            nodes = new StatsReportNode[0];
        }

        public ulong LocalTimeSeconds {get {return localTimeSeconds;} set {localTimeSeconds=value;}}
        public ulong LocalTimeMicroseconds {get {return localTimeMicroseconds;} set {localTimeMicroseconds=value;}}
        public ulong LocalTimestamp {get {return localTimestamp;} set {localTimestamp=value;}}
        public float CPUUsage {get {return cpuUsage;} set {cpuUsage=value;}}
	    public StatsReportNode[] Nodes {get {return nodes;} set {nodes=value;}}
 
	}

	/// <summary>
	/// Per-stage rates and latencies; all values start at zero and the label starts at "UNKNOWN".
	/// </summary>
	public class StatsReportNode
    {
		private string label;
		private float sendBytesPerSecond;
		private float sendFramesPerSecond;
		private float encoderSubmissionsPerSecond;
		private float captureEnqueuesPerSecond;
		private float captureDequeuesPerSecond;
		private ulong grabScreenLatency;
		private ulong scaleLatency;
		private ulong colorConvertLatency;
		private ulong encodeLatency;
		private ulong queueLatency;
		private ulong latencyGrabScreenToEncode;
		private ulong latencyGrabScreenToQueue;
		private ulong[] frameLifetimeSnapshot;
		/// <summary>
		/// Position within FrameLifetimeSnapshot; it is not bounds-checked against the array.
		/// </summary>
		private ulong frameLifetimeSnapshotIndex;

		public StatsReportNode()
        {
            label = "UNKNOWN";
            sendBytesPerSecond = 0.0f;
            sendFramesPerSecond = 0.0f;
            encoderSubmissionsPerSecond = 0.0f;
            captureEnqueuesPerSecond = 0.0f;
            captureDequeuesPerSecond = 0.0f;
            grabScreenLatency = 0;
            scaleLatency = 0;
            colorConvertLatency = 0;
            encodeLatency = 0;
            queueLatency = 0;
            latencyGrabScreenToEncode = 0;
            latencyGrabScreenToQueue = 0;
            frameLifetimeSnapshot = new ulong[0];
            frameLifetimeSnapshotIndex = 0;
        }

        public string Label {get {return label;} set {label=value;}}
        public float SendBytesPerSecond {get {return sendBytesPerSecond;} set {sendBytesPerSecond=value;}}
        public float SendFramesPerSecond {get {return sendFramesPerSecond;} set {sendFramesPerSecond=value;}}
        public float EncoderSubmissionsPerSecond {get {return encoderSubmissionsPerSecond;} set {encoderSubmissionsPerSecond=value;}}
        public float CaptureEnqueuesPerSecond {get {return captureEnqueuesPerSecond;} set {captureEnqueuesPerSecond=value;}}
        public float CaptureDequeuesPerSecond {get {return captureDequeuesPerSecond;} set {captureDequeuesPerSecond=value;}}
        public ulong GrabScreenLatency {get {return grabScreenLatency;} set {grabScreenLatency=value;}}
        public ulong ScaleLatency {get {return scaleLatency;} set {scaleLatency=value;}}
        public ulong ColorConvertLatency {get {return colorConvertLatency;} set {colorConvertLatency=value;}}
        public ulong EncodeLatency {get {return encodeLatency;} set {encodeLatency=value;}}
        public ulong QueueLatency {get {return queueLatency;} set {queueLatency=value;}}
        public ulong GrabScreenToEncodeLatency {get {return latencyGrabScreenToEncode;} set {latencyGrabScreenToEncode=value;}}
        public ulong GrabScreenToQueueLatency {get {return latencyGrabScreenToQueue;} set {latencyGrabScreenToQueue=value;}}
        public ulong[] FrameLifetimeSnapshot {get {return frameLifetimeSnapshot;} set {frameLifetimeSnapshot=value;}}
        public ulong FrameLifetimeSnapshotIndex {get {return frameLifetimeSnapshotIndex;} set {frameLifetimeSnapshotIndex=value;}}
	}

    /// <summary>
    /// Managed front end for the native sender and config controllers, keeping device wrappers and
    /// callbacks alive for native code.
    /// </summary>
    public class DittoNative
    {
        private List<SQMDNSService> currentDevices;
        unsafe private _DTSenderController *controller;
		List<SQMDNSService> configDevices;
		unsafe private _DTConfigController* configController;
		private GCHandle voidContextHandle;
		unsafe _APVideoWindowsCapture* captureMethod;
		unsafe _APAudioWinCapture* audioCaptureMethod;
		unsafe _APNetworkClient* airplayConnection;

		// Retain all callbacks to prevent GC freeing or moving callbacks while still in use
		IDittoNativeSenderCallback senderCallback;
		IDittoNativeConfigCallback configCallback;

		// To reinit the capture method if there were any changes
		SQCaptureType lastCaptureType;
		int lastSelectedDisplayIndex;
		unsafe HWND__* lastSelectedApplication;
		bool lastShouldRenderCursor;
		bool lastUseClassicDesktopCapture;

        Zaltefen.APRect lastActiveRect;

        unsafe public DittoNative()
        {
            currentDevices = null;
            configDevices = null;
            lastSelectedApplication = null;
        }

        public unsafe void ClearValueInKVStore(string key, bool useSecure) {
            // The native key string is not released here, unlike in GetConfigWithRoomCode.
            var keyStr = Module1.ToNativeString(key);
            Module1.DTSenderControllerClearValueInKVStore(controller, keyStr, useSecure);
		}

        unsafe public void ConnectToDevice(SQMDNSService device) {
            Module1.DTSenderControllerConnectToDevice(controller, device.nativeDevice);
		}

        unsafe public void ConnectToAllDevices()
        {
            Module1.DTSenderControllerConnectToAllDevices(controller);
        }

        unsafe public void DisconnectFromAllDevices()
        {
            Module1.DTSenderControllerDisconnectFromAllDevices (controller);
        }

        public void DisableVMCaptureCheck()
        {
		    // Setting this native flag to 1 disables the virtual machine capture check for all
		    // later checks.
		    Module1.vmCaptureTestWouldFail = 1;
        }

        unsafe public void DisconnectFromDevice(SQMDNSService device)
        {
            Module1.DTSenderControllerDisconnectFromDevice(controller, device.nativeDevice);

            // Forces a full collection and waits for finalizers so released wrappers free their
            // native resources before this call returns.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            GC.WaitForPendingFinalizers();
        }

        unsafe public void EnableFullDittoAPILogging()
        {
            Module1.DTSenderControllerEnableFullAPILogging(controller);
        }

        unsafe public DTWinBranding GetBranding()
        {
		    return new DTWinBranding(Module1.DTSenderControllerGetBranding(controller));
        }

        /// <summary>
        /// Linear search of the config device list by native equality; it returns null when the
        /// list is null or nothing matches.
        /// </summary>
        unsafe public SQMDNSService GetConfigDeviceWithNativeDevice(__APDevice *device)
        {
		    SQMDNSService foundDevice = null;
		    List<SQMDNSService> cDevices = this.configDevices;
		    if (cDevices != null) {
			    // The null check is done on the local copy but the loop reads the field, so both
			    // must refer to the same list.
			    for (int i = 0; i < configDevices.Count; ++i) {
				    SQMDNSService aDevice = (SQMDNSService)configDevices[i];
				    if (Module1.APDeviceEquals(device, aDevice.nativeDevice) != 0) { 
					    foundDevice = aDevice;
					    break;
				    }
			    }
		    }
		    return foundDevice;
		}

        unsafe public string GetCustomizationBrandingBackgroundColorBegin()
        {
		    // Wraps the native C string as an SQString and converts it; the temporary SQString is
		    // not released here.
		    return Module1.FromNativeString(Module1.SQStringWithCString(Module1.DTCustomizationGetBrandingBackgroundColorBegin(), 0));
		}

        unsafe public string GetCustomizationBrandingBackgroundColorEnd()
        {
		    return Module1.FromNativeString(Module1.SQStringWithCString(Module1.DTCustomizationGetBrandingBackgroundColorEnd(), 0));
		}

        unsafe public double GetCustomizationBrandingBackgroundColorOffset()
        {
		    return Module1.DTCustomizationGetBrandingBackgroundColorOffset();
		}

        unsafe public string GetCustomizationBrandingHighlightColor()
        {
		    return Module1.FromNativeString(Module1.SQStringWithCString(Module1.DTCustomizationGetBrandingHighlightColor(), 0));
		}

        unsafe public string GetCustomizationBrandingConnectText()
        {
		    return Module1.FromNativeString(Module1.SQStringWithCString(Module1.DTCustomizationGetBrandingConnectText(), 0));
		}

        unsafe public string GetCustomizationBrandingConnectTextColor()
        {
		    return Module1.FromNativeString(Module1.SQStringWithCString(Module1.DTCustomizationGetBrandingConnectTextColor(), 0));
		}

        unsafe public string GetCustomizationCompanyDisplayName()
        {
		    return Module1.FromNativeString(Module1.SQStringWithCString(Module1.DTCustomizationGetCompanyDisplayName(), 0));
		}

        unsafe public bool GetCustomizationInfoButtonOpensHelpURL()
        {
		    return Module1.DTCustomizationGetInfoButtonOpensHelpURL();
		}

        unsafe public string GetCustomizationHelpURL()
        {
		    return Module1.FromNativeString(Module1.SQStringWithCString(Module1.DTCustomizationGetHelpURL(), 0));
		}

        unsafe public string GetDefaultHelpMessage()
        {
            var helpMessage = Module1.DTSenderControllerGetDefaultHelpMessage();
            string str = Module1.FromNativeString(helpMessage);
            return str;
        }

        unsafe public string GetGenericReceiverTerm()
        {
            var helpMessage = Module1.DTSenderControllerGetGenericReceiverTerm();
            string str = Module1.FromNativeString(helpMessage);
            return str;
        }

        unsafe public SQMDNSService GetDeviceWithNativeDevice(__APDevice* device)
        {
            // Unlike the config lookup, this one returns early for a null device pointer.
            if (device == null)
            {
                return null;
            }

            SQMDNSService foundDevice = null;
            var cDevices = this.currentDevices;
            if (cDevices != null)
            {
                for (var i = 0; i < currentDevices.Count; ++i)
                {
                    var aDevice = currentDevices[i];
                    if (Module1.APDeviceEquals(device, aDevice.nativeDevice) != 0)
                    {
                        foundDevice = aDevice;
                        break;
                    }
                }
            }
            return foundDevice;
        }
        
        unsafe public bool IsAnyDeviceConnected() {
            return Module1.DTSenderControllerIsAnyDeviceConnected (controller);
        }

        unsafe public void GetConfigWithRoomCode(string roomCode)
        {
            var roomCodeStr = Module1.ToNativeString(roomCode);
            Module1.DTSenderControllerGetConfigWithRoomCode(controller, roomCodeStr);
            // The room code string is released only after the controller call has returned.
            Module1.SQObjectRelease(roomCodeStr);
		}

        unsafe public string GetHelpDeskEmail()
        {
            _SQString *value = Module1.DTSenderControllerGetHelpEmail(controller);
            string v = null;
            if(value != null)
            {
                // Reads the first int of the native object as a type tag; only tag 2 is converted,
                // and any other tag returns null.
                int type = *(int*)value;
                if(type == 2)
                {
                    v = Module1.FromNativeString(value);
                }
            }
			return v;
        }
        unsafe public string GetHelpDeskInfoMessage()
        {
            _SQString *value = Module1.DTSenderControllerGetHelpInfoMessage(controller);
            string v = null;
            if(value != null)
            {
                int type = *(int*)value;
                if(type == 2)
                {
                    v = Module1.FromNativeString(value);
                }
            }
			return v;
        }
        unsafe public string GetHelpDeskPhone()
        {
            _SQString *value = Module1.DTSenderControllerGetHelpPhone(controller);
            string v = null;
            if(value != null)
            {
                int type = *(int*)value;
                if(type == 2)
                {
                    v = Module1.FromNativeString(value);
                }
            }
			return v;
        }

        unsafe public string GetHelpDeskURL()
        {
            _SQString *value = Module1.DTSenderControllerGetHelpURL(controller);
            string v = null;
            if(value != null)
            {
                int type = *(int*)value;
                if(type == 2)
                {
                    v = Module1.FromNativeString(value);
                }
            }
			return v;
        }
        
        unsafe public IDittoNativeSenderCallback GetNativeSenderCallback()
        {
            return this.senderCallback;
        }

        unsafe public IDittoNativeConfigCallback GetNativeConfigCallback()
        {
            return this.configCallback;
        }

        unsafe public string GetRoomName() {
            return Module1.FromNativeString(Module1.DTSenderControllerGetRoomName(controller));
        }

        unsafe public string GetValueFromSQKVStore(string key, bool useSecure)
        {
            var keyStr = Module1.ToNativeString(key);
            return Module1.FromNativeString(Module1.DTSenderControllerGetValueFromKVStoreAsString(controller, keyStr, useSecure));
		}
        unsafe public void SetAPIHostAndPort(string host, int port)
        {
            // Converts the host to ANSI, wraps it as an SQString, then frees the ANSI buffer and
            // releases the SQString once the controller call has returned.
            IntPtr hostPtr = Marshal.StringToHGlobalAnsi(host);
            sbyte* hostChar = (sbyte*)hostPtr.ToPointer();
            _SQString *hostStr = Module1.SQStringWithCString(hostChar, 0);
            Module1.DTSenderControllerSetApiHostAndPort(controller, hostStr, port);
            // The buffer is freed after the SQString is created, so this code assumes SQString
            // keeps its own copy of the text.
            IntPtr hptr = new IntPtr(hostChar);
		    System.Runtime.InteropServices.Marshal.FreeHGlobal(hptr);
            Module1.SQObjectRelease(hostStr);
        }
        
        public void SetNativeSenderCallback(IDittoNativeSenderCallback callback)
        {
            this.senderCallback = callback;
        }

        public void SetNativeConfigCallback(IDittoNativeConfigCallback callback)
        {
            this.configCallback = callback;
        }
        /// <summary>
        /// The device argument is not used; the password is passed to the controller alone.
        /// </summary>
        unsafe public void SetPasswordForDevice(string password, SQMDNSService device)
        {
            IntPtr passwordPtr = Marshal.StringToHGlobalAnsi(password);
            sbyte* passwordChar = (sbyte *)passwordPtr.ToPointer();
            _SQString *passwordStr = Module1.SQStringWithCString(passwordChar, 0);
            Module1.DTSenderControllerSetPassword(controller, passwordStr);
            IntPtr hptr = new IntPtr(passwordChar);
		    System.Runtime.InteropServices.Marshal.FreeHGlobal(hptr);
            Module1.SQObjectRelease(passwordStr);
        }

        /// <summary>
        /// deferPersist is handed to the native store together with useSecure, which picks the
        /// secure store.
        /// </summary>
        unsafe public void SetValueInKVStore(string key, string value, bool useSecure, bool deferPersist) {
            var keyStr = Module1.ToNativeString(key);
            var valueStr = Module1.ToNativeString(value);
            Module1.DTSenderControllerStoreValueInKVStore(controller, keyStr, valueStr, useSecure, deferPersist);
		}

        unsafe public void SetVolumeLevel(float volumeLevel) {
            Module1.DTSenderControllerSetVolumeLevel(controller, volumeLevel);
        }

        };
}
