/*
 * Interfaces that separate the bootstrap from the network, the disk and temporary storage. A
 * transport opens a URI within a timeout, and the resulting disposable response exposes its
 * status, headers and body stream. A checker reports whether a path has enough room for a given
 * number of bytes. A factory creates a disposable workspace per release, with a partial-write
 * stream and a Promote step.
 */
using System;
using System.IO;
using System.Threading;

namespace Rentanix.PhotoStudio.Bootstrap
{
    internal interface IBootstrapTransport
    {
        INetworkResponse Open(Uri uri, Int32 timeoutMilliseconds, CancellationToken cancellationToken);
    }

    internal interface INetworkResponse : IDisposable
    {
        Int32 StatusCode { get; }
        String ContentType { get; }
        Int64 ContentLength { get; }
        Uri ResponseUri { get; }
        String Location { get; }
        Stream Body { get; }
    }

    internal interface IDiskSpaceChecker
    {
        Boolean HasSpace(String path, Int64 requiredBytes);
    }

    internal interface ITemporaryWorkspace : IDisposable
    {
        String DirectoryPath { get; }
        String VerifiedPath { get; }
        Stream OpenPartialWrite();
        void Promote();
    }

    internal interface ITemporaryWorkspaceFactory
    {
        ITemporaryWorkspace Create(ReleaseMetadata release);
    }
}
