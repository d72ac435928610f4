/*
 * SQMDNSService.DeviceType casts the native number straight to this enum, so the members' order
 * must match the native numbering.
 */
namespace Zaltefen
{
    public enum SQMDNSServiceDeviceType
    {
        SQMDNSServiceDeviceTypeUnknown,
        SQMDNSServiceDeviceTypeAppleTV,
        SQMDNSServiceDeviceTypeChromecast,
        SQMDNSServiceDeviceTypeIMac,
        SQMDNSServiceDeviceTypeAndroid,
        SQMDNSServiceDeviceTypeMacbook,
        SQMDNSServiceDeviceTypeMacMini,
        SQMDNSServiceDeviceTypeMacPro,
        SQMDNSServiceDeviceTypePC,
        SQMDNSServiceDeviceTypeQuickConnect,
    }
}
