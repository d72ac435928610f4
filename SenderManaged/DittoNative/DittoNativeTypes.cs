/*
 * Declares the enums and callback interfaces through which the managed sender wrapper reports its
 * state, errors and results to the program. The sender callback covers connecting, sharing,
 * notifications, audio devices and media playback, and the config callback covers room
 * configuration queries.
 */
using Zaltefen;

namespace DittoNative
{
    /// <summary>
    /// Members count up from 0 in declaration order, so inserting or reordering a member renumbers
    /// every member after it. The same holds for each enum below.
    /// </summary>
    public enum DTNativeErrorType
    {
        DTNativeErrorTypeUnknown,
        DTNativeErrorTypeFailedToConnect,
        DTNativeErrorTypeEndpointNotFound,
        DTNativeErrorTypeReceiverStop,
        DTNativeErrorTypeSendFailure,
        DTNativeErrorTypeNetworkNotReachable,
    }

    /// <summary>
    /// The statuses are listed in the order a connection moves forward, from 0 for none up to 5 for
    /// mirroring.
    /// </summary>
    public enum WinDTSenderStatus
    {
        WinDTSenderStatusNone,
        WinDTSenderStatusReadyToConnect,
        WinDTSenderStatusVerifyingConnectionInfo,
        WinDTSenderStatusConnecting,
        WinDTSenderStatusReadyToMirror,
        WinDTSenderStatusMirroring,
    }

    public enum WinDTSenderQueryConnectionType
    {
        WinDTSenderQueryConnectionTypeIPv4,
        WinDTSenderQueryConnectionTypeIPv6,
        WinDTSenderQueryConnectionTypeQCC,
        WinDTSenderQueryConnectionTypeQRCode,
        WinDTSenderQueryConnectionTypeRoomCode,
    }

    public enum DTYouTubeMediaError
    {
        DTYouTubeMediaErrorNone,
        DTYouTubeMediaErrorInvalidLink,
        DTYouTubeMediaErrorVideoUnavailable,
        DTYouTubeMediaErrorReceiverUnsupported,
        DTYouTubeMediaErrorPlaybackFailed,
    }

    /// <summary>
    /// What the capture method was last made for.
    /// </summary>
    public enum SQCaptureType
    {
        SQCaptureTypeNone,
        SQCaptureTypeDisplay,
        SQCaptureTypeApplication,
        SQCaptureTypeExtendedDesktop,
    }

    /// <summary>
    /// What the sender controller reports while connecting, sharing and playing media.
    /// </summary>
    public interface IDittoNativeSenderCallback
    {
        /// <summary>
        /// Device events pass the receiver as an SQMDNSService, so its details are read from the
        /// native device on demand.
        /// </summary>
        void DTNativeDidConnectCallback(SQMDNSService device);
        void DTNativeDidDisconnectCallback(SQMDNSService device);
        void DTNativeDisplayErrorCallback(DTNativeErrorType errorType, SQMDNSService device);
        void DTNativeLostContentCallback(string message);
        void DTNativeWantsPasswordCallback(SQMDNSService device);
        void DTNativeHasNegotiationsError(string errorMessage);
        void DTNativeDidReceiveNotificationResponseCallback(bool notificationResponse);
        void DTNativeAnnotationWindowDidEscape();
        void DTNativeHasStatsCaptureReport(StatsReport report);
        /// <summary>
        /// StatsCapture starts and stops the capture whose id arrives here.
        /// </summary>
        void DTNativeHasStatsCaptureUUID(string uuid);
        /// <summary>
        /// The status is a WinDTSenderStatus value.
        /// </summary>
        void DTNativeStatusChangedCallback(WinDTSenderStatus status);
        /// <summary>
        /// The tag says which notification a later response answers.
        /// </summary>
        void DTNativeShowNotificationCallback(string title, string message, int tag);
        void DTNativeAudioDeviceListChangedCallback();
        void DTNativeAudioZaltefenVADDeviceAddedCallback();
        void DTNativeAudioZaltefenVADDeviceRemovedCallback();
        void DTNativeMediaHasErrorCallback(DTYouTubeMediaError error);
        void DTNativeFinishedResolvingYouTubeLinkCallback(DTYouTubeMediaError error);
        /// <summary>
        /// All three values arrive together on each update.
        /// </summary>
        void DTNativeMediaUpdatedCallback(double rate, double duration, double position);
        void DTNativeMediaFinishedPlayingCallback();
    }

    /// <summary>
    /// What the config controller reports for room configuration queries.
    /// </summary>
    public interface IDittoNativeConfigCallback
    {
        /// <summary>
        /// A failed query reports only the address and connection type, while a successful one also
        /// gives the receiver's friendly name.
        /// </summary>
        void DTNativeQueryDidFail(string address, WinDTSenderQueryConnectionType connectionType);
        void DTNativeQueryDidSucceed(string address, WinDTSenderQueryConnectionType connectionType, string friendlyName);
        void DTNativeFinishedQueriesCallback(bool allQueriesFailed);
        /// <summary>
        /// This gives the status code of the failed retrieval.
        /// </summary>
        void DTNativeConfigRetrievalFailed(int statusCode);
        void DTNativeConfigRetrievalSucceeded();
        void DTNativeHasVerifiedDevice(SQMDNSService device);
    }
}
