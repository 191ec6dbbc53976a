/*
 * Names the event codes that BlueTooth's receive handler reads from each parsed frame and switches
 * on; None is zero, and every other code is a 16-bit value.
 */
namespace ZenneZa
{
    /// <summary>
    /// Event codes returned by the Bluetooth module
    /// </summary>
    public enum BlueCmdCode : int
    {
        None = 0,
        DeviceInitDone = 0x0600,
        DeviceDiscoveryDone = 0x0601,
        DeviceInformation = 0x060D,
        HandleValueNotification = 0x051B,
        LinkParamUpdate = 0x0607,
        EstablishLink = 0x0605,
        TerminateLink = 0x0606,
        ReadByTypeRsp = 0x0509,
        ExtentionCommandStatus = 0x067F,
        WriteRsp = 0x0513,
        ErrorRsp = 0x0501,
        FindInfoRsp = 0x0505,
    }
}
