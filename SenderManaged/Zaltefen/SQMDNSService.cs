/*
 * Managed wrapper that owns one reference to a native device. The pointer constructor retains the
 * given device, the parameterless constructor creates a new one, and Dispose releases the native
 * resources. The properties shown query the native device on every read, so they reflect its
 * current state.
 */
using System;

using System.Runtime.CompilerServices;
using DittoNative;

namespace Zaltefen
{
    public sealed unsafe partial class SQMDNSService : IDisposable {
        unsafe public __APDevice *nativeDevice = null;

        public unsafe SQMDNSService(__APDevice* device)
        {
            nativeDevice = Module1.APDeviceRetain(device);
        }

        public SQMDNSService() {
            nativeDevice = Module1.APDeviceCreate();
        }

        public unsafe sealed override string ToString() {
            string str = Name;
            str += " " + IPAddress;
            str += " " + DeviceType.ToString();            
            if (Id != null) {
                str += " Id: " + Id;
            }
            str += " isAudioEnabled: " + isAudioEnabled;
            str += " isRecent: " + isRecentDevice;
            str += " isActive: " + isActive;
            str += " isAudioConnected: " + isAudioConnected;
            str += " isMirroringConnected: " + isMirroringConnected;
            str += " AudioPort: " + AudioPort;
            return str;
        }

        public unsafe string Identifier { get {
            _SQString* asStr = Module1.APDeviceGetIdentifier(nativeDevice);
            // Copies the native C string into a new managed string; null when the device has no
            // identifier.
            return asStr!=null ? new string(Module1.SQStringCString(asStr)) : null;
        } }
        
        public unsafe bool isConnected { get {
            // Only a native value of exactly 1 counts as true; any other value, including other
            // nonzero ones, reads as false.
            return Module1.APDeviceIsConnected(nativeDevice) == 1;
        } }
        
        public unsafe bool isConnecting { get {
            return Module1.APDeviceIsConnecting(nativeDevice) == 1;
        } }

        /// <summary>
        /// Managed resources are released only when Dispose was called explicitly; the native
        /// device is released either way.
        /// </summary>
        protected void Dispose(bool disposing) {
            if (disposing) {
                ReleaseManagedResources();
            }
            ReleaseNativeResources();
        }

        public void Dispose() {
            Dispose(true);
            // Finalization is suppressed because the native device has already been released.
            GC.SuppressFinalize(this);
        }
    }
}
