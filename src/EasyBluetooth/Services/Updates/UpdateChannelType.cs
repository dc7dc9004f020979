/*
 * Names two update channels, Msix at 0 and Official at 1, so a default value is Msix.
 */
namespace EasyBluetooth.Services.Updates
{
    public enum UpdateChannelType
    {
        Msix = 0,
        Official = 1,
    }
}
