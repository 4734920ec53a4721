/*
 * Lists the installer's three possible results: success, consent cancelled, or failure.
 */
using System.Security.Cryptography;

namespace Rentanix.PhotoStudio.Bootstrap
{
    internal enum InstallerOutcomeKind
    {
        Success,
        UacCancelled,
        Failed
    }
}
