/*
 * Lists the installer's three possible results: success, consent cancelled, or failure.
 */
using System.Security.Cryptography;
using Rentanix.PhotoStudio.Common;

namespace Rentanix.PhotoStudio.Bootstrap
{
    internal enum InstallerOutcomeKind
    {
        Success,
        UacCancelled,
        Failed
    }
}
