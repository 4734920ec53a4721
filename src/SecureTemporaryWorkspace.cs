/*
 * Supplies the launcher's helpers around a download: a named-mutex guard that lets only one
 * launcher run, a free-space check, and a factory that builds a private download folder under the
 * temp path. The factory adds 64 MiB of headroom to the release size, checks the drive, then
 * creates a SecureTemporaryWorkspace. The workspace expects OpenPartialWrite once, that stream
 * closed, then Promote once to rename payload.part to the release filename. Dispose deletes both
 * files and the folder, and schedules locked files for deletion at reboot.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Rentanix.PhotoStudio.Bootstrap
{
    internal sealed class SingleInstanceGuard : IDisposable
    {
        private readonly System.Threading.Mutex _mutex;
        private bool _owned;

        private SingleInstanceGuard(System.Threading.Mutex mutex, bool owned)
        {
            _mutex = mutex;
            _owned = owned;
        }

        /// <summary>
        /// Returns a guard owning the named mutex, or null when another process holds it.
        /// WaitOne(0) tests without waiting. An AbandonedMutexException means the previous holder
        /// exited without releasing; the calling thread then owns the mutex, so it counts as
        /// acquired.
        /// </summary>
        internal static SingleInstanceGuard TryAcquire(string mutexName)
        {
            System.Threading.Mutex mutex = new System.Threading.Mutex(false, mutexName);
            bool owned = false;
            try
            {
                owned = mutex.WaitOne(0, false);
            }
            catch (System.Threading.AbandonedMutexException)
            {
                owned = true;
            }
            // The handle is closed on a failed attempt so nothing stays open.
            if (!owned)
            {
                mutex.Dispose();
                return null;
            }
            return new SingleInstanceGuard(mutex, true);
        }

        /// <summary>
        /// _owned is cleared before the release so a second Dispose does not release again.
        /// ReleaseMutex must run on the thread that acquired the mutex.
        /// </summary>
        public void Dispose()
        {
            if (_owned)
            {
                _owned = false;
                _mutex.ReleaseMutex();
            }
            _mutex.Dispose();
        }
    }

    internal sealed class SystemDiskSpaceChecker : IDiskSpaceChecker
    {
        public bool HasSpace(string path, long requiredBytes)
        {
            // Only the drive root matters: for "C:\Temp\x" the root is "C:\", and that drive's
            // free space available to the current user is compared.
            string fullPath = Path.GetFullPath(path);
            string root = Path.GetPathRoot(fullPath);
            DriveInfo drive = new DriveInfo(root);
            return drive.AvailableFreeSpace >= requiredBytes;
        }
    }

    internal sealed class SecureTemporaryWorkspaceFactory : ITemporaryWorkspaceFactory
    {
        private readonly string _basePath;
        private readonly IDiskSpaceChecker _diskSpace;

        internal SecureTemporaryWorkspaceFactory()
            : this(Path.GetTempPath(), new SystemDiskSpaceChecker())
        {
        }

        internal SecureTemporaryWorkspaceFactory(string basePath, IDiskSpaceChecker diskSpace)
        {
            _basePath = Path.GetFullPath(basePath);
            _diskSpace = diskSpace;
        }

        public ITemporaryWorkspace Create(ReleaseMetadata release)
        {
            long required;
            try
            {
                // Required space is the payload size plus 64 MiB (67108864 bytes); a
                // 500000000-byte payload needs 567108864 free bytes. checked turns an overflow
                // into a DISK_SPACE failure instead of a wrapped negative number.
                required = checked(release.SizeBytes + BootstrapConstants.DiskSafetyMarginBytes);
            }
            catch (OverflowException ex)
            {
                throw new BootstrapFailure("DISK_SPACE", "אין מספיק מקום פנוי להורדת קובץ ההתקנה.", ex);
            }

            try
            {
                if (!_diskSpace.HasSpace(_basePath, required))
                {
                    throw new BootstrapFailure("DISK_SPACE", "אין מספיק מקום פנוי להורדת קובץ ההתקנה.");
                }
                return new SecureTemporaryWorkspace(_basePath, release.Filename);
            }
            catch (BootstrapFailure)
            {
                // Failures with their own code pass through; any other exception from the disk
                // check or the folder creation becomes TEMP_CREATE.
                throw;
            }
            catch (Exception ex)
            {
                throw new BootstrapFailure("TEMP_CREATE", "לא ניתן לשמור את קובץ ההתקנה בתיקייה הזמנית.", ex);
            }
        }
    }

    internal sealed class SecureTemporaryWorkspace : ITemporaryWorkspace
    {
        private const int MoveFileDelayUntilReboot = 0x4;

        private readonly string _directory;
        private readonly string _partialPath;
        private readonly string _verifiedPath;
        private bool _disposed;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string existingFileName, string newFileName, int flags);

        internal SecureTemporaryWorkspace(string basePath, string filename)
        {
            // Trailing separators on both sides make the prefix test compare whole folder names,
            // so a folder under "...\Temp2\" never matches the root "...\Temp\".
            string root = EnsureTrailingSeparator(Path.GetFullPath(basePath));
            // A fresh GUID in 32-digit form gives each workspace its own folder name.
            _directory = Path.Combine(root, "RENTANIXPhotostudio-" + Guid.NewGuid().ToString("N"));
            string fullDirectory = EnsureTrailingSeparator(Path.GetFullPath(_directory));
            if (!fullDirectory.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new BootstrapFailure("TEMP_PATH", "לא ניתן לשמור את קובץ ההתקנה בתיקייה הזמנית.");
            }
            Directory.CreateDirectory(_directory);
            // Checked after creation: if the folder is a reparse point such as a junction, the
            // workspace is refused rather than written through.
            if ((File.GetAttributes(_directory) & FileAttributes.ReparsePoint) != 0)
            {
                throw new BootstrapFailure("TEMP_REPARSE", "לא ניתן לשמור את קובץ ההתקנה בתיקייה הזמנית.");
            }
            // Downloads land in payload.part and take the release filename only after Promote.
            _partialPath = Path.Combine(_directory, "payload.part");
            _verifiedPath = Path.Combine(_directory, filename);
        }

        public string DirectoryPath
        {
            get { return _directory; }
        }

        public string VerifiedPath
        {
            get { return _verifiedPath; }
        }

        public Stream OpenPartialWrite()
        {
            try
            {
                // CreateNew fails if payload.part already exists, so the file opens once per
                // workspace. FileShare.None keeps other openers out while writing, and
                // WriteThrough makes writes go through the OS cache to disk.
                return new FileStream(_partialPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.WriteThrough | FileOptions.SequentialScan);
            }
            catch (Exception ex)
            {
                throw new BootstrapFailure("TEMP_WRITE", "לא ניתן לשמור את קובץ ההתקנה בתיקייה הזמנית.", ex);
            }
        }

        public void Promote()
        {
            try
            {
                // File.Move fails if the target exists or the partial file is still open, so
                // Promote runs once, after the write stream is closed.
                File.Move(_partialPath, _verifiedPath);
            }
            catch (Exception ex)
            {
                throw new BootstrapFailure("TEMP_PROMOTE", "לא ניתן לשמור את קובץ ההתקנה בתיקייה הזמנית.", ex);
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // Both files are tried because Dispose may run before or after Promote. The folder
            // delete is non-recursive and succeeds only once both files are gone; otherwise the
            // folder stays and the error is ignored.
            DeleteOrDefer(_partialPath);
            DeleteOrDefer(_verifiedPath);
            try
            {
                if (Directory.Exists(_directory))
                {
                    Directory.Delete(_directory, false);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Tries a normal delete. If the file is locked or access is denied, MoveFileEx with a null
        /// target and the delay-until-reboot flag schedules its deletion at the next restart.
        /// </summary>
        private static void DeleteOrDefer(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException)
            {
                MoveFileEx(path, null, MoveFileDelayUntilReboot);
            }
            catch (UnauthorizedAccessException)
            {
                MoveFileEx(path, null, MoveFileDelayUntilReboot);
            }
        }

        private static string EnsureTrailingSeparator(string path)
        {
            // Appends one separator only when missing: "C:\Temp" becomes "C:\Temp\", while
            // "C:\Temp\" is left as is.
            return path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? path : path + Path.DirectorySeparatorChar;
        }
    }
}
