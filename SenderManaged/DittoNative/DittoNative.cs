/*
 * Wraps a native sender controller and config controller behind one managed class, and defines two
 * plain data classes that carry stats reports. Setup must run first. It allocates a GCHandle to
 * this instance and hands its pointer to the native side as the context, creates both controllers
 * with the static callback tables, and creates the audio capture object. Teardown releases them in
 * order and frees the handle. Native events come back through FromContext, native device pointers
 * are mapped to the SQMDNSService wrappers held in currentDevices and configDevices, and the event
 * goes to the sender or config callback interface if one is set. Most other methods are single
 * controller calls; a string argument becomes a native string object that is released after the
 * call.
 */
using System;
using System.Collections.Generic;

using System.Runtime.InteropServices;


using System.Runtime.CompilerServices;
using Zaltefen;
namespace DittoNative
{
	/// <summary>
	/// Managed copy of one native stats report, filled by ToStatsReport; a fresh instance holds
	/// zeros, false and an empty node array.
	/// </summary>
	public class StatsReport
    {
		private ulong localTimeSeconds;
		private ulong localTimeMicroseconds;
		private ulong localTimestamp;
		private float cpuUsage;
		private StatsReportNode[] nodes;
		private bool hasPTP;
		private long ptpDrift;
		private long ptpTravelTime;

		public StatsReport()
        {
            localTimeSeconds = 0;
            localTimeMicroseconds = 0;
            localTimestamp = 0;
            cpuUsage = 0.0f;
            // An empty array rather than null, so a loop over Nodes on a default report does
            // nothing instead of throwing.
            nodes = new StatsReportNode[0];
            hasPTP = false;
            ptpDrift = 0;
            ptpTravelTime = 0;
        }

        public ulong LocalTimeSeconds {get {return localTimeSeconds;} set {localTimeSeconds=value;}}
        public ulong LocalTimeMicroseconds {get {return localTimeMicroseconds;} set {localTimeMicroseconds=value;}}
        public ulong LocalTimestamp {get {return localTimestamp;} set {localTimestamp=value;}}
        public float CPUUsage {get {return cpuUsage;} set {cpuUsage=value;}}
	    public StatsReportNode[] Nodes {get {return nodes;} set {nodes=value;}}
        public bool HasPTP {get {return hasPTP;} set {hasPTP=value;}}
        public long PTPDrift {get {return ptpDrift;} set {ptpDrift=value;}}
        public long PTPTravelTime {get {return ptpTravelTime;} set {ptpTravelTime=value;}}
 
	}

	/// <summary>
	/// Figures for one node of a stats report; rates are floats and latencies unsigned integers,
	/// both stored exactly as ToStatsReport copies them, with no unit conversion.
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
		private ulong frameLifetimeSnapshotIndex;
		private float recvBytesPerSecond;
		private float recvFramesPerSecond;
		private float announcesPerSecond;
		private float decodesPerSecond;
		private ulong decryptLatency;
		private ulong announceLatency;
		private ulong decodeLatency;
		private ulong decryptAnnounceLatency;
		private ulong decryptDecodeLatency;
		private ulong encryptLatency;
		private ulong transmitLatency;
		private ulong grabScreenToTransmitLatency;

		public StatsReportNode()
        {
            // Placeholder until ToStatsReport sets the native label.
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
            // Starts empty; ToStatsReport replaces it with an array sized to the native snapshot
            // count.
            frameLifetimeSnapshot = new ulong[0];
            frameLifetimeSnapshotIndex = 0;
            recvBytesPerSecond = 0.0f;
            recvFramesPerSecond = 0.0f;
            announcesPerSecond = 0.0f;
            decodesPerSecond = 0.0f;
            decryptLatency = 0;
            announceLatency = 0;
            decodeLatency = 0;
            decryptAnnounceLatency = 0;
            decryptDecodeLatency = 0;
            encryptLatency = 0;
            transmitLatency = 0;
            grabScreenToTransmitLatency = 0;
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
        /// <summary>
        /// The setter stores the array reference it is given, so later writes to that array show
        /// through this property.
        /// </summary>
        public ulong[] FrameLifetimeSnapshot {get {return frameLifetimeSnapshot;} set {frameLifetimeSnapshot=value;}}
        public ulong FrameLifetimeSnapshotIndex {get {return frameLifetimeSnapshotIndex;} set {frameLifetimeSnapshotIndex=value;}}
        public float RecvBytesPerSecond {get {return recvBytesPerSecond;} set {recvBytesPerSecond=value;}}
        public float RecvFramesPerSecond {get {return recvFramesPerSecond;} set {recvFramesPerSecond=value;}}
        public float AnnouncesPerSecond {get {return announcesPerSecond;} set {announcesPerSecond=value;}}
        public float DecodesPerSecond {get {return decodesPerSecond;} set {decodesPerSecond=value;}}
        public ulong DecryptLatency {get {return decryptLatency;} set {decryptLatency=value;}}
        public ulong AnnounceLatency {get {return announceLatency;} set {announceLatency=value;}}
        public ulong DecodeLatency {get {return decodeLatency;} set {decodeLatency=value;}}
        public ulong DecryptAnnounceLatency {get {return decryptAnnounceLatency;} set {decryptAnnounceLatency=value;}}
        public ulong DecryptDecodeLatency {get {return decryptDecodeLatency;} set {decryptDecodeLatency=value;}}
        public ulong EncryptLatency {get {return encryptLatency;} set {encryptLatency=value;}}
        public ulong TransmitLatency {get {return transmitLatency;} set {transmitLatency=value;}}
        public ulong GrabScreenToTransmitLatency {get {return grabScreenToTransmitLatency;} set {grabScreenToTransmitLatency=value;}}
	}

    /// <summary>
    /// Managed handle on one native sender session. Call Setup before any method that uses the
    /// controller, and Teardown when done. It keeps the device wrapper lists that native callbacks
    /// resolve against, and caches the capture source choice.
    /// </summary>
    public class DittoNative
    {
        /// <summary>
        /// Wrappers from the last GetEndpointsList call; null before Setup, and replaced by an
        /// empty list when a new config is requested or parsed.
        /// </summary>
        private List<SQMDNSService> currentDevices;
        /// <summary>
        /// Null before Setup and after Teardown; only Teardown checks it, so the other controller
        /// methods need Setup to have run.
        /// </summary>
        unsafe private _DTSenderController *controller;
		/// <summary>
		/// Wrappers added by the verifiedDevice handler; reset together with currentDevices in
		/// ForgetListedDevices.
		/// </summary>
		List<SQMDNSService> configDevices;
		unsafe private _DTConfigController* configController;
		/// <summary>
		/// Normal GCHandle to this instance, allocated in Setup and freed in Teardown; its pointer
		/// is the context that every native callback carries back.
		/// </summary>
		private GCHandle voidContextHandle;
		/// <summary>
		/// Created on the first source selection and replaced whenever UpdateCaptureMethod sees a
		/// change; null until then.
		/// </summary>
		unsafe _APVideoWindowsCapture* captureMethod;
		/// <summary>
		/// Created once in Setup and handed to the controller together with every new video
		/// capture.
		/// </summary>
		unsafe _APAudioWinCapture* audioCaptureMethod;
		unsafe _APNetworkClient* airplayConnection;

		// Retain all callbacks to prevent GC freeing or moving callbacks while still in use
		IDittoNativeSenderCallback senderCallback;
		/// <summary>
		/// Read on every config event; while null, the config handlers skip the call.
		/// </summary>
		IDittoNativeConfigCallback configCallback;

		// To reinit the capture method if there were any changes
		SQCaptureType lastCaptureType;
		int lastSelectedDisplayIndex;
		unsafe HWND__* lastSelectedApplication;
		bool lastShouldRenderCursor;
		/// <summary>
		/// Passed to each new capture object but not part of UpdateCaptureMethod's change check, so
		/// a different value alone does not cause a rebuild.
		/// </summary>
		bool lastUseClassicDesktopCapture;

        /// <summary>
        /// Bounds of the monitor chosen in SetSelectedDisplay; a zero rect for application and
        /// extended desktop sources.
        /// </summary>
        Zaltefen.APRect lastActiveRect;

        /// <summary>
        /// Only the lists and the application handle are set here; with null lists, both device
        /// lookups return null until Setup runs.
        /// </summary>
        unsafe public DittoNative()
        {
            currentDevices = null;
            configDevices = null;
            lastSelectedApplication = null;
        }

        public unsafe void ClearValueInKVStore(string key, bool useSecure) {
            // The key becomes a native string object for the call and is released right after; the
            // other string-taking methods follow the same pattern.
            var keyStr = Module1.ToNativeString(key);
            Module1.DTSenderControllerClearValueInKVStore(controller, keyStr, useSecure);
            Module1.SQObjectRelease(keyStr);
		}

        /// <summary>
        /// Passes the retained native device held by the wrapper, so device must not be null.
        /// </summary>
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
		    // A static field on Module1, so it affects the whole process rather than this
		    // instance.
		    Module1.vmCaptureTestWouldFail = 1;
        }

        unsafe public void DisconnectFromDevice(SQMDNSService device)
        {
            Module1.DTSenderControllerDisconnectFromDevice(controller, device.nativeDevice);

            // A forced full collection followed by a wait for pending finalizers blocks the caller
            // until finalizers queued by the disconnect have run.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            GC.WaitForPendingFinalizers();
        }

        unsafe public void EnableFullDittoAPILogging()
        {
            Module1.DTSenderControllerEnableFullAPILogging(controller);
        }

        unsafe public DTWinBranding GetBranding()
        {
		    // Each call builds a new DTWinBranding around the native branding pointer.
		    return new DTWinBranding(Module1.DTSenderControllerGetBranding(controller));
        }

        /// <summary>
        /// Linear search of configDevices using APDeviceEquals, where any nonzero result counts as
        /// equal; returns the first match, or null when nothing matches or the list has not been
        /// created.
        /// </summary>
        unsafe public SQMDNSService GetConfigDeviceWithNativeDevice(__APDevice *device)
        {
		    SQMDNSService foundDevice = null;
		    List<SQMDNSService> cDevices = this.configDevices;
		    if (cDevices != null) {
			    for (int i = 0; i < configDevices.Count; ++i) {
				    SQMDNSService aDevice = configDevices[i];
				    if (Module1.APDeviceEquals(device, aDevice.nativeDevice) != 0) { 
					    foundDevice = aDevice;
					    break;
				    }
			    }
		    }
		    return foundDevice;
		}

        /// <summary>
        /// Wraps the native C string as an SQString, converts it and releases the temporary SQString.
        /// </summary>
        unsafe static string FromNativeCString(sbyte* cString)
        {
            _SQString* str = Module1.SQStringWithCString(cString, 0);
            string value = Module1.FromNativeString(str);
            // Released only after conversion, so the returned managed string does not depend on
            // the temporary object.
            Module1.SQObjectRelease(str);
            return value;
        }

        /// <summary>
        /// The customization getters take no controller argument; the string ones go through
        /// FromNativeCString.
        /// </summary>
        unsafe public string GetCustomizationBrandingBackgroundColorBegin()
        {
		    return FromNativeCString(Module1.DTCustomizationGetBrandingBackgroundColorBegin());
		}

        unsafe public string GetCustomizationBrandingBackgroundColorEnd()
        {
		    return FromNativeCString(Module1.DTCustomizationGetBrandingBackgroundColorEnd());
		}

        unsafe public double GetCustomizationBrandingBackgroundColorOffset()
        {
		    // Returned unchanged as a double.
		    return Module1.DTCustomizationGetBrandingBackgroundColorOffset();
		}

        unsafe public string GetCustomizationBrandingHighlightColor()
        {
		    return FromNativeCString(Module1.DTCustomizationGetBrandingHighlightColor());
		}

        unsafe public string GetCustomizationBrandingConnectText()
        {
		    return FromNativeCString(Module1.DTCustomizationGetBrandingConnectText());
		}

        unsafe public string GetCustomizationBrandingConnectTextColor()
        {
		    return FromNativeCString(Module1.DTCustomizationGetBrandingConnectTextColor());
		}

        unsafe public string GetCustomizationCompanyDisplayName()
        {
		    return FromNativeCString(Module1.DTCustomizationGetCompanyDisplayName());
		}

        unsafe public bool GetCustomizationInfoButtonOpensHelpURL()
        {
		    return Module1.DTCustomizationGetInfoButtonOpensHelpURL();
		}

        unsafe public string GetCustomizationHelpURL()
        {
		    return FromNativeCString(Module1.DTCustomizationGetHelpURL());
		}

        unsafe public string GetDefaultHelpMessage()
        {
            // Takes no controller argument, unlike most methods here.
            return Module1.FromNativeString(Module1.DTSenderControllerGetDefaultHelpMessage());
        }

        unsafe public string GetGenericReceiverTerm()
        {
            return Module1.FromNativeString(Module1.DTSenderControllerGetGenericReceiverTerm());
        }

        /// <summary>
        /// A null device returns null at once; otherwise the search covers only wrappers from the
        /// last GetEndpointsList result.
        /// </summary>
        unsafe public SQMDNSService GetDeviceWithNativeDevice(__APDevice* device)
        {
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

        /// <summary>
        /// The lists are dropped before the native request starts, so any verifiedDevice events
        /// that follow add to fresh lists.
        /// </summary>
        unsafe public void GetConfigWithRoomCode(string roomCode)
        {
            var roomCodeStr = Module1.ToNativeString(roomCode);
            ForgetListedDevices();
            Module1.DTSenderControllerGetConfigWithRoomCode(controller, roomCodeStr);
            Module1.SQObjectRelease(roomCodeStr);
		}

        /// <summary>
        /// Returns null when the native value is null, or when its first 32-bit integer is not 2;
        /// the three help-desk getters below apply the same check.
        /// </summary>
        unsafe public string GetHelpDeskEmail()
        {
            _SQString *value = Module1.DTSenderControllerGetHelpEmail(controller);
            string v = null;
            if(value != null)
            {
                // Reads the first int of the native object directly through the pointer, without a
                // Module1 call.
                int type = *(int*)value;
                if(type == 2)
                {
                    v = Module1.FromNativeString(value);
                }
            }
			return v;
        }
        /// <summary>
        /// Same null and first-int check as GetHelpDeskEmail.
        /// </summary>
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
        /// <summary>
        /// Same null and first-int check as GetHelpDeskEmail.
        /// </summary>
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

        /// <summary>
        /// Same null and first-int check as GetHelpDeskEmail.
        /// </summary>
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
        
        /// <summary>
        /// The interface stored by SetNativeSenderCallback, or null if none was set.
        /// </summary>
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
            // The result is converted before the key is released; the key stays alive for the
            // whole call.
            string value = Module1.FromNativeString(Module1.DTSenderControllerGetValueFromKVStoreAsString(controller, keyStr, useSecure));
            Module1.SQObjectRelease(keyStr);
            return value;
		}
        /// <summary>
        /// The host goes through an ANSI buffer in unmanaged memory and then into a native string;
        /// both are freed after the controller call returns.
        /// </summary>
        unsafe public void SetAPIHostAndPort(string host, int port)
        {
            IntPtr hostPtr = Marshal.StringToHGlobalAnsi(host);
            sbyte* hostChar = (sbyte*)hostPtr.ToPointer();
            _SQString *hostStr = Module1.SQStringWithCString(hostChar, 0);
            Module1.DTSenderControllerSetApiHostAndPort(controller, hostStr, port);
		    Marshal.FreeHGlobal(hostPtr);
            Module1.SQObjectRelease(hostStr);
        }
        
        /// <summary>
        /// The static handlers read this field on every event, so a new callback applies from the
        /// next event, and null turns sender events into no-ops.
        /// </summary>
        public void SetNativeSenderCallback(IDittoNativeSenderCallback callback)
        {
            this.senderCallback = callback;
        }

        /// <summary>
        /// As with the sender callback, the config handlers read this field per event, and null
        /// makes them do nothing.
        /// </summary>
        public void SetNativeConfigCallback(IDittoNativeConfigCallback callback)
        {
            this.configCallback = callback;
        }
        /// <summary>
        /// The password goes through the same ANSI buffer and native string path as
        /// SetAPIHostAndPort, and both are freed after the call.
        /// </summary>
        unsafe public void SetPasswordForDevice(string password, SQMDNSService device)
        {
            IntPtr passwordPtr = Marshal.StringToHGlobalAnsi(password);
            sbyte* passwordChar = (sbyte *)passwordPtr.ToPointer();
            _SQString *passwordStr = Module1.SQStringWithCString(passwordChar, 0);
            Module1.DTSenderControllerSetPassword(controller, passwordStr);
		    Marshal.FreeHGlobal(passwordPtr);
            Module1.SQObjectRelease(passwordStr);
        }

        /// <summary>
        /// Both key and value are native string objects released after the call; useSecure and
        /// deferPersist are passed through unchanged.
        /// </summary>
        unsafe public void SetValueInKVStore(string key, string value, bool useSecure, bool deferPersist) {
            var keyStr = Module1.ToNativeString(key);
            var valueStr = Module1.ToNativeString(value);
            Module1.DTSenderControllerStoreValueInKVStore(controller, keyStr, valueStr, useSecure, deferPersist);
            Module1.SQObjectRelease(keyStr);
            Module1.SQObjectRelease(valueStr);
		}

        unsafe public void SetVolumeLevel(float volumeLevel) {
            Module1.DTSenderControllerSetVolumeLevel(controller, volumeLevel);
        }

        /// <summary>
        /// Creates the native controllers with this instance as their context; the log and the
        /// key-value store go to the Ditto folder under the local (or roaming) application data.
        /// </summary>
        unsafe public void Setup(bool useRoamingFolder, bool isInstalled)
        {
            // A normal handle keeps this instance reachable from the native context even if no
            // managed reference remains, until Teardown frees it.
            voidContextHandle = GCHandle.Alloc(this);
            // The context is the handle's pointer, not the object's address, so it stays valid if
            // the collector moves the object; FromContext reverses it.
            void* context = GCHandle.ToIntPtr(voidContextHandle).ToPointer();
            // SpecialFolderOption.Create makes sure the base application data folder exists; the
            // fixed subfolder is only appended to the path here.
            string folder = System.IO.Path.Combine(Environment.GetFolderPath(useRoamingFolder ? Environment.SpecialFolder.ApplicationData : Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Ditto");
            var folderStr = Module1.ToNativeString(folder);
            // The lists exist before the controller is created, since the callbacks look devices
            // up in them.
            currentDevices = new List<SQMDNSService>();
            configDevices = new List<SQMDNSService>();
            controller = Module1.DTSenderControllerCreate(context, senderHandlers, folderStr, isInstalled);
            Module1.SQObjectRelease(folderStr);
            // The config controller is built on the sender controller, and Teardown releases it
            // first.
            configController = Module1.DTConfigControllerCreate(controller, configHandlers);
            // Only audio capture is created here; video capture waits for the first source
            // selection.
            audioCaptureMethod = Module1.APAudioWinCaptureCreate();
        }

        /// <summary>
        /// Disconnects, releases the native controllers and frees the context handle.
        /// </summary>
        unsafe public void Teardown()
        {
            // Returns early when Setup never ran or Teardown already ran, so a second call does
            // nothing.
            if (controller == null)
            {
                return;
            }
            // Devices are disconnected while the controller still exists; the config controller is
            // then released before the sender controller it was created from.
            Module1.DTSenderControllerDisconnectFromAllDevices(controller);
            Module1.DTConfigControllerRelease(configController);
            Module1.DTSenderControllerRelease(controller);
            Module1.APVideoWindowsCaptureRelease(captureMethod);
            Module1.APAudioWinCaptureRelease(audioCaptureMethod);
            // Nulled so a later Teardown takes the early return.
            controller = null;
            configController = null;
            captureMethod = null;
            audioCaptureMethod = null;
            // The handle is freed only after the native objects holding the context have been
            // released.
            voidContextHandle.Free();
        }

        /// <summary>
        /// Gets the instance back from the handle pointer made in Setup; valid only between Setup
        /// and Teardown.
        /// </summary>
        unsafe private static DittoNative FromContext(void* context)
        {
            return (DittoNative)GCHandle.FromIntPtr(new IntPtr(context)).Target;
        }

        /// <summary>
        /// A new room load brings new native devices, so the wrappers of the last one are dropped.
        /// </summary>
        private void ForgetListedDevices()
        {
            currentDevices = new List<SQMDNSService>();
            configDevices = new List<SQMDNSService>();
        }

        /// <summary>
        /// The listed wrapper of a native device: the endpoint list first, then the config list.
        /// </summary>
        unsafe private SQMDNSService ListedDevice(__APDevice* device)
        {
            // Null when the device is in neither list, and the sender callback then receives null.
            return GetDeviceWithNativeDevice(device) ?? GetConfigDeviceWithNativeDevice(device);
        }

        /// <summary>
        /// Each entry recovers the instance from the context, converts native arguments (strings
        /// through FromNativeString, integers cast to the managed enums, device pointers through
        /// ListedDevice, stats through ToStatsReport) and calls the sender callback only when one
        /// is set. The table is static, so all instances share it and tell themselves apart only by
        /// the context.
        /// </summary>
        unsafe private static readonly _DTSenderControllerCallbacks senderHandlers = new _DTSenderControllerCallbacks
        {
            didConnect = (context, device) => { var self = FromContext(context); self.senderCallback?.DTNativeDidConnectCallback(self.ListedDevice(device)); },
            didDisconnect = (context, device) => { var self = FromContext(context); self.senderCallback?.DTNativeDidDisconnectCallback(self.ListedDevice(device)); },
            wantsPassword = (context, device) => { var self = FromContext(context); self.senderCallback?.DTNativeWantsPasswordCallback(self.ListedDevice(device)); },
            displayError = (context, errorType, device) => { var self = FromContext(context); self.senderCallback?.DTNativeDisplayErrorCallback((DTNativeErrorType)errorType, self.ListedDevice(device)); },
            lostContent = (context, message) => FromContext(context).senderCallback?.DTNativeLostContentCallback(Module1.FromNativeString(message)),
            negotiationsError = (context, message) => FromContext(context).senderCallback?.DTNativeHasNegotiationsError(Module1.FromNativeString(message)),
            statsCaptureUUID = (context, uuid) => FromContext(context).senderCallback?.DTNativeHasStatsCaptureUUID(Module1.FromNativeString(uuid)),
            notificationResponse = (context, response) => FromContext(context).senderCallback?.DTNativeDidReceiveNotificationResponseCallback(response),
            annotationWindowDidEscape = (context) => FromContext(context).senderCallback?.DTNativeAnnotationWindowDidEscape(),
            audioDeviceListChanged = (context) => FromContext(context).senderCallback?.DTNativeAudioDeviceListChangedCallback(),
            vadDeviceAdded = (context) => FromContext(context).senderCallback?.DTNativeAudioZaltefenVADDeviceAddedCallback(),
            vadDeviceRemoved = (context) => FromContext(context).senderCallback?.DTNativeAudioZaltefenVADDeviceRemovedCallback(),
            mediaFinishedPlaying = (context) => FromContext(context).senderCallback?.DTNativeMediaFinishedPlayingCallback(),
            statsReport = (context, report) => FromContext(context).senderCallback?.DTNativeHasStatsCaptureReport(ToStatsReport(report)),
            statusChanged = (context, status) => FromContext(context).senderCallback?.DTNativeStatusChangedCallback((WinDTSenderStatus)status),
            mediaError = (context, error) => FromContext(context).senderCallback?.DTNativeMediaHasErrorCallback((DTYouTubeMediaError)error),
            finishedResolvingYouTubeLink = (context, error) => FromContext(context).senderCallback?.DTNativeFinishedResolvingYouTubeLinkCallback((DTYouTubeMediaError)error),
            showNotification = (context, title, message, tag) => FromContext(context).senderCallback?.DTNativeShowNotificationCallback(Module1.FromNativeString(title), Module1.FromNativeString(message), tag),
            mediaUpdated = (context, rate, duration, position) => FromContext(context).senderCallback?.DTNativeMediaUpdatedCallback(rate, duration, position),
        };

        /// <summary>
        /// The config handlers dispatch the same way through configCallback; friendlyName reaches
        /// the callback only on querySucceeded, and queryFailed leaves it out.
        /// </summary>
        unsafe private static readonly _DTConfigControllerCallbacks configHandlers = new _DTConfigControllerCallbacks
        {
            configFailed = (context, statusCode) => FromContext(context).configCallback?.DTNativeConfigRetrievalFailed(statusCode),
            configSucceeded = (context) => FromContext(context).configCallback?.DTNativeConfigRetrievalSucceeded(),
            finishedQueries = (context, allQueriesFailed) => FromContext(context).configCallback?.DTNativeFinishedQueriesCallback(allQueriesFailed),
            queryFailed = (context, address, connectionType, friendlyName) => FromContext(context).configCallback?.DTNativeQueryDidFail(Module1.FromNativeString(address), (WinDTSenderQueryConnectionType)connectionType),
            querySucceeded = (context, address, connectionType, friendlyName) => FromContext(context).configCallback?.DTNativeQueryDidSucceed(Module1.FromNativeString(address), (WinDTSenderQueryConnectionType)connectionType, Module1.FromNativeString(friendlyName)),
            verifiedDevice = (context, device) =>
            {
                // A device that is already in configDevices is reused, so verifying it twice
                // neither adds it again nor makes a second wrapper.
                var self = FromContext(context);
                SQMDNSService verified = self.GetConfigDeviceWithNativeDevice(device);
                if (verified == null)
                {
                    // Otherwise the endpoint wrapper is reused if there is one; only then is a new
                    // wrapper made, and it takes its own retain on the native device.
                    verified = self.GetDeviceWithNativeDevice(device) ?? new SQMDNSService(device);
                    // Adding it here is what lets later lookups and ListedDevice find the device.
                    self.configDevices.Add(verified);
                }
                self.configCallback?.DTNativeHasVerifiedDevice(verified);
            },
        };

        /// <summary>
        /// Copies every value into managed objects, so the result holds no pointers into native
        /// memory. For example, nodeCount 2 with snapshot counts 3 and 0 gives two nodes, one with
        /// a 3-element array and one with an empty array; nodeCount 0 gives an empty Nodes array.
        /// </summary>
        unsafe private static StatsReport ToStatsReport(_DTStatsReport* native)
        {
            StatsReport report = new StatsReport();
            report.LocalTimeSeconds = native->localTimeSeconds;
            report.LocalTimeMicroseconds = native->localTimeMicroseconds;
            report.LocalTimestamp = native->localTimestamp;
            report.CPUUsage = native->cpuUsage;
            // Any nonzero native value means true.
            report.HasPTP = native->hasPTP != 0;
            report.PTPDrift = native->ptpDrift;
            report.PTPTravelTime = native->ptpTravelTime;
            report.Nodes = new StatsReportNode[native->nodeCount];
            for (int i = 0; i < native->nodeCount; ++i)
            {
                // A pointer into the native node array; the node is read in place.
                _DTStatsReportNode* n = &native->nodes[i];
                StatsReportNode node = new StatsReportNode();
                node.Label = Module1.FromNativeString(n->label);
                node.SendBytesPerSecond = n->sendBytesPerSecond;
                node.SendFramesPerSecond = n->sendFramesPerSecond;
                node.EncoderSubmissionsPerSecond = n->encoderSubmissionsPerSecond;
                node.CaptureEnqueuesPerSecond = n->captureEnqueuesPerSecond;
                node.CaptureDequeuesPerSecond = n->captureDequeuesPerSecond;
                node.RecvBytesPerSecond = n->recvBytesPerSecond;
                node.RecvFramesPerSecond = n->recvFramesPerSecond;
                node.AnnouncesPerSecond = n->announcesPerSecond;
                node.DecodesPerSecond = n->decodesPerSecond;
                node.GrabScreenLatency = n->grabScreenLatency;
                node.ScaleLatency = n->scaleLatency;
                node.ColorConvertLatency = n->colorConvertLatency;
                node.EncodeLatency = n->encodeLatency;
                node.QueueLatency = n->queueLatency;
                node.GrabScreenToEncodeLatency = n->grabScreenToEncodeLatency;
                node.GrabScreenToQueueLatency = n->grabScreenToQueueLatency;
                node.DecryptLatency = n->decryptLatency;
                node.AnnounceLatency = n->announceLatency;
                node.DecodeLatency = n->decodeLatency;
                node.DecryptAnnounceLatency = n->decryptAnnounceLatency;
                node.DecryptDecodeLatency = n->decryptDecodeLatency;
                node.EncryptLatency = n->encryptLatency;
                node.TransmitLatency = n->transmitLatency;
                node.GrabScreenToTransmitLatency = n->grabScreenToTransmitLatency;
                // The array is sized from the native count and filled element by element, so it
                // does not share storage with the native report.
                node.FrameLifetimeSnapshot = new ulong[n->frameLifetimeSnapshotCount];
                for (int f = 0; f < n->frameLifetimeSnapshotCount; ++f)
                {
                    node.FrameLifetimeSnapshot[f] = n->frameLifetimeSnapshot[f];
                }
                node.FrameLifetimeSnapshotIndex = n->frameLifetimeSnapshotIndex;
                report.Nodes[i] = node;
            }
            return report;
        }

        /// <summary>
        /// The room's reachable receivers, as the same wrappers the lists already hold.
        /// </summary>
        unsafe public List<SQMDNSService> GetEndpointsList()
        {
            int count = 0;
            // The native side writes the element count through the pointer and returns an array of
            // device pointers.
            __APDevice** endpoints = Module1.DTSenderControllerCopyEndpoints(controller, &count);
            List<SQMDNSService> devices = new List<SQMDNSService>();
            for (int i = 0; i < count; ++i)
            {
                // A wrapper already in either list is reused, otherwise a new wrapper retains the
                // device. The array's own reference is released either way, so each wrapper keeps
                // exactly its own retain. With endpoints A and B where A is in configDevices, the
                // result is [A's existing wrapper, a new B wrapper].
                devices.Add(ListedDevice(endpoints[i]) ?? new SQMDNSService(endpoints[i]));
                Module1.APDeviceRelease(endpoints[i]);
            }
            // The array itself is freed only after every element has been released.
            Module1.DeleteArray(endpoints);
            // Wrappers not returned this time drop out of endpoint lookups.
            currentDevices = devices;
            // A copy is returned, so changes the caller makes to the list do not alter
            // currentDevices.
            return new List<SQMDNSService>(devices);
        }

        unsafe public void SetDeviceToSpecificConnect(SQMDNSService device, bool specificConnect)
        {
            // Sets the flag on the wrapper's native device directly, without going through the
            // controller.
            Module1.APDeviceSetSpecificConnect(device.nativeDevice, specificConnect);
        }

        unsafe public void SetAllDevicesToSpecificConnect(bool specificConnect)
        {
            Module1.DTSenderControllerSetAllDevicesToSpecificConnect(controller, specificConnect);
        }

        unsafe public void ConnectToSpecificDevices()
        {
            Module1.DTSenderControllerConnectToSpecificDevices(controller);
        }

        unsafe public int GetConnectedDeviceCount()
        {
            return Module1.DTSenderControllerGetConnectedDeviceCount(controller);
        }

        unsafe public bool IsOneOrMoreReceiversNotFound()
        {
            return Module1.DTSenderControllerIsOneOrMoreReceiversNotFound(controller);
        }

        /// <summary>
        /// The lists are reset before parsing. A null array gives a null pointer and then a
        /// NullReferenceException on Length, after the lists have already been reset.
        /// </summary>
        unsafe public bool ParseConfigInfo(byte[] configInfo)
        {
            ForgetListedDevices();
            // Pinning keeps the array in place for the duration of the native call.
            fixed (byte* bytes = configInfo)
            {
                return Module1.DTSenderControllerParseConfigInfo(controller, bytes, configInfo.Length);
            }
        }

        unsafe public void SetAPIUseHttps(bool useHttps)
        {
            Module1.DTSenderControllerSetApiUseHttps(controller, useHttps);
        }

        /// <summary>
        /// Newest first; each holds "rc" (the code) and "rn" (the room name).
        /// </summary>
        unsafe public List<Dictionary<string, string>> GetRecentRoomCodes()
        {
            return FromNativeList(Module1.DTSenderControllerGetRecentRoomCodes(controller));
        }

        unsafe public void ClearRecentRoomCodes()
        {
            Module1.DTSenderControllerClearRecentRoomCodes(controller);
        }

        /// <summary>
        /// The native string holds JSON for a list of string maps; Newtonsoft.Json turns it into
        /// managed objects, and malformed text makes it throw.
        /// </summary>
        unsafe private static List<Dictionary<string, string>> FromNativeList(_SQString* list)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(Module1.FromNativeString(list));
        }

        unsafe public string GetUUIDString()
        {
            return Module1.FromNativeString(Module1.DTSenderControllerGetUUIDString(controller));
        }

        /// <summary>
        /// Tag values arrive as the last argument of DTNativeShowNotificationCallback.
        /// </summary>
        unsafe public void SetResponseForNotification(int tag, int response)
        {
            Module1.DTSenderControllerSetResponseForNotification(controller, tag, response);
        }

        unsafe public void ActivateLogCollectionNotification()
        {
            Module1.DTSenderControllerActivateLogCollectionNotification(controller);
        }

        unsafe public bool GetLogCollectionResponse()
        {
            return Module1.DTSenderControllerGetLogCollectionResponse(controller);
        }

        unsafe public bool GetIsOverridingLogCollectionDataUsage()
        {
            return Module1.DTSenderControllerGetIsOverridingLogCollectionDataUsage(controller);
        }

        /// <summary>
        /// Makes a new capture method only when the source or cursor choice changed.
        /// </summary>
        unsafe private void UpdateCaptureMethod(SQCaptureType captureType, int displayIndex, HWND__* application, bool renderCursor)
        {
            // For example, two calls to SetSelectedDisplay(1, true) create one capture object; the
            // second call finds a capture object and all four values equal, and returns.
            if (captureMethod != null && captureType == lastCaptureType && displayIndex == lastSelectedDisplayIndex && application == lastSelectedApplication && renderCursor == lastShouldRenderCursor)
            {
                return;
            }
            // The old capture object is released before the new one is made.
            Module1.APVideoWindowsCaptureRelease(captureMethod);
            captureMethod = Module1.APVideoWindowsCaptureCreate((int)captureType, displayIndex, application, renderCursor, lastUseClassicDesktopCapture);
            lastCaptureType = captureType;
            lastSelectedDisplayIndex = displayIndex;
            lastSelectedApplication = application;
            lastShouldRenderCursor = renderCursor;
            // The last* values and the controller are updated only on a rebuild, and the new video
            // capture is always paired with the audio capture from Setup.
            Module1.DTSenderControllerSetVideoCapture(controller, captureMethod, audioCaptureMethod);
        }

        unsafe public void SetSelectedDisplay(int displayIndex, bool renderCursor)
        {
            // Refreshes the native display list, so the index resolves against the monitors
            // present now.
            APDisplayItems.UpdateDisplays();
            tagRECT rect = APDisplayItems.RectForMonitorAtIndex(displayIndex);
            lastActiveRect = new APRect(rect.left, rect.top, rect.right, rect.bottom);
            UpdateCaptureMethod(SQCaptureType.SQCaptureTypeDisplay, displayIndex, null, renderCursor);
        }

        unsafe public void SetSelectedApplication(int hwnd, bool renderCursor)
        {
            lastActiveRect = new APRect();
            // The window handle comes in as an int and is cast to a pointer; a display index of -1
            // marks a source with no monitor.
            UpdateCaptureMethod(SQCaptureType.SQCaptureTypeApplication, -1, (HWND__*)hwnd, renderCursor);
        }

        unsafe public void SetExtendedDesktop()
        {
            lastActiveRect = new APRect();
            // Keeps the cursor choice of the previous selection.
            UpdateCaptureMethod(SQCaptureType.SQCaptureTypeExtendedDesktop, -1, null, lastShouldRenderCursor);
        }

        public bool DoesSQExtFramebufferDriverExist()
        {
            return Module1.SQExtFramebufferDriverExists();
        }

        unsafe public bool IsExtendedDesktopAllowed()
        {
            return Module1.DTSenderControllerIsExtendedDesktopAllowed(controller);
        }

        /// <summary>
        /// False for a link that isn't a YouTube video; GetYouTubeLinkHandlerStatus tells why.
        /// </summary>
        unsafe public bool ResolveYouTubeLink(string link)
        {
            // The native string is released only after the resolve call returns.
            var linkStr = Module1.ToNativeString(link);
            bool resolved = Module1.DTSenderControllerResolveYouTubeLink(controller, linkStr);
            Module1.SQObjectRelease(linkStr);
            return resolved;
        }

        unsafe public DTYouTubeMediaError GetYouTubeLinkHandlerStatus()
        {
            // Casts the native integer status to the managed enum without checking its range.
            return (DTYouTubeMediaError)Module1.DTSenderControllerGetYouTubeLinkHandlerStatus(controller);
        }

        unsafe public string GetYouTubeLinkTitle()
        {
            return Module1.FromNativeString(Module1.DTSenderControllerGetYouTubeLinkTitle(controller));
        }

        unsafe public string GetYouTubeLinkAuthor()
        {
            return Module1.FromNativeString(Module1.DTSenderControllerGetYouTubeLinkAuthor(controller));
        }

        unsafe public string GetYouTubeLinkThumbnailUrl()
        {
            return Module1.FromNativeString(Module1.DTSenderControllerGetYouTubeLinkThumbnailUrl(controller));
        }

        unsafe public double GetYouTubeLinkDuration()
        {
            return Module1.DTSenderControllerGetYouTubeLinkDuration(controller);
        }

        unsafe public bool GetIsYouTubeLinkLiveVideo()
        {
            return Module1.DTSenderControllerGetIsYouTubeLinkLiveVideo(controller);
        }

        /// <summary>
        /// Newest first; each holds "title" and "url".
        /// </summary>
        unsafe public List<Dictionary<string, string>> GetRecentYouTubeLinks()
        {
            return FromNativeList(Module1.DTSenderControllerGetRecentYouTubeLinks(controller));
        }

        unsafe public void ClearRecentYouTubeLinks()
        {
            Module1.DTSenderControllerClearRecentYouTubeLinks(controller);
        }

        unsafe public bool DoReceiversSupportYouTubePlayback()
        {
            return Module1.DTSenderControllerDoReceiversSupportYouTubePlayback(controller);
        }

        unsafe public bool GetIsMediaOnly()
        {
            return Module1.DTSenderControllerGetIsMediaOnly(controller);
        }

        unsafe public void SetIsMediaOnly(bool isMediaOnly)
        {
            Module1.DTSenderControllerSetIsMediaOnly(controller, isMediaOnly);
        }

        unsafe public void SetMediaRate(double rate)
        {
            Module1.DTSenderControllerSetMediaRate(controller, rate);
        }

        unsafe public void SetMediaPosition(double position)
        {
            Module1.DTSenderControllerSetMediaPosition(controller, position);
        }

        /// <summary>
        /// Takes no controller argument; the error integer is passed unchanged.
        /// </summary>
        unsafe public string DTMediaErrorString(int error)
        {
            return Module1.FromNativeString(Module1.DTMediaErrorString(error));
        }

        /// <summary>
        /// Null when the virtual audio device is not installed.
        /// </summary>
        unsafe public string GetZaltefenVADDeviceId()
        {
            return Module1.FromNativeString(Module1.APAudioGetZaltefenVADDeviceId());
        }

        /// <summary>
        /// Tool 0 puts the annotation overlay away; the native side keeps tool and colours.
        /// </summary>
        unsafe public void SetAnnotationTool(int tool)
        {
            Module1.DTSenderControllerSetAnnotationTool(controller, tool);
        }

        unsafe public void SetAnnotationStrokeColor(string color)
        {
            // The colour text is passed through as a native string and its format is not checked
            // here.
            var colorStr = Module1.ToNativeString(color);
            Module1.DTSenderControllerSetAnnotationStrokeColor(controller, colorStr);
            Module1.SQObjectRelease(colorStr);
        }

        unsafe public void SetAnnotationFillColor(string color)
        {
            var colorStr = Module1.ToNativeString(color);
            Module1.DTSenderControllerSetAnnotationFillColor(controller, colorStr);
            Module1.SQObjectRelease(colorStr);
        }

        unsafe public void ClearAnnotations()
        {
            Module1.DTSenderControllerClearAnnotations(controller);
        }

        /// <summary>
        /// Starts collecting stats reports for a capture.
        /// </summary>
        unsafe public void StartStatsCapture()
        {
            Module1.DTSenderControllerStartStatsCapture(controller);
        }

        /// <summary>
        /// Ends the capture; its id comes back through DTNativeHasStatsCaptureUUID ("" when empty).
        /// </summary>
        unsafe public void StopStatsCapture()
        {
            Module1.DTSenderControllerStopStatsCapture(controller);
        }
    }
}
