/*
 * Lists the installer's three possible results: success, consent cancelled, or failure.
 */
namespace Rentanix.PhotoStudio.Bootstrap
{
    internal enum InstallerOutcomeKind
    {
        Success,
        UacCancelled,
        Failed
    }
}
