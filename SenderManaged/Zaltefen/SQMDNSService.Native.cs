/*
 * Wraps a native receiver device in managed properties. Each getter calls into the native device
 * every time it is read, so values are never cached. Setters convert strings to native form and
 * release them again.
 */
using System;

namespace Zaltefen
{
    /// <summary>
    /// The receiver's details, read from and written to the native device.
    /// </summary>
    public sealed unsafe partial class SQMDNSService
    {
        /// <summary>
        /// This is read from the native device on each access.
        /// </summary>
        public string Name { get { return Module1.FromNativeString(Module1.APDeviceGetName(nativeDevice)); } }

        public string DisplayName
        {
            get { return Module1.FromNativeString(Module1.APDeviceGetDisplayName(nativeDevice)); }
            set
            {
                // The native string is released right after the call, so the wrapper keeps no
                // reference to it.
                _SQString* str = Module1.ToNativeString(value);
                Module1.APDeviceSetDisplayName(nativeDevice, str);
                Module1.SQObjectRelease(str);
            }
        }

        public string IPAddress { get { return Module1.FromNativeString(Module1.APDeviceGetIPAddress(nativeDevice)); } }
        public SQMDNSServiceDeviceType DeviceType { get { return (SQMDNSServiceDeviceType)Module1.APDeviceGetDeviceType(nativeDevice); } }
        /// <summary>
        /// Id is the same value as Identifier.
        /// </summary>
        public string Id { get { return Identifier; } }
        /// <summary>
        /// Only a native 1 counts as true, and any other value reads as false. The same holds for
        /// each flag below.
        /// </summary>
        public bool isAudioEnabled { get { return Module1.APDeviceIsAudioEnabled(nativeDevice) == 1; } }
        public bool isRecentDevice { get { return Module1.APDeviceIsRecent(nativeDevice) == 1; } }
        public bool isActive { get { return Module1.APDeviceIsActive(nativeDevice) == 1; } }
        /// <summary>
        /// True only when the device is connected and audio is enabled for it.
        /// </summary>
        public bool isAudioConnected { get { return isConnected && isAudioEnabled; } }
        public bool isMirroringConnected { get { return isConnected; } }
        public int AudioPort { get { return Module1.APDeviceGetAudioPort(nativeDevice); } }
        public bool HasPin { get { return Module1.APDeviceHasPin(nativeDevice) == 1; } }
        public bool SSPQueryFailed { get { return Module1.APDeviceSSPQueryFailed(nativeDevice) == 1; } }

        public bool specificConnect
        {
            get { return Module1.APDeviceGetSpecificConnect(nativeDevice) == 1; }
            set { Module1.APDeviceSetSpecificConnect(nativeDevice, value); }
        }

        /// <summary>
        /// Write-only, so a saved password can't be read back through the wrapper.
        /// </summary>
        public string SavedPassword
        {
            set
            {
                _SQString* str = Module1.ToNativeString(value);
                Module1.APDeviceSetSavedPassword(nativeDevice, str);
                Module1.SQObjectRelease(str);
            }
        }

        public void ReleaseManagedResources()
        {
            // The wrapper holds no managed resources of its own; the native device is released by
            // ReleaseNativeResources.
        }

        /// <summary>
        /// The pointer is cleared after release, so the wrapper no longer points at the released
        /// device.
        /// </summary>
        public void ReleaseNativeResources()
        {
            Module1.APDeviceRelease(nativeDevice);
            nativeDevice = null;
        }

        ~SQMDNSService()
        {
            Dispose(false);
        }
    }
}
