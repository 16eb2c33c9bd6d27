using System;
using System.IO;

namespace OblaRo.IO
{
    /// <summary>
    /// Represents detailed information about a physical storage device.
    /// </summary>
    public class DiskInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DiskInfo"/> class.
        /// </summary>
        /// <param name="path">An absolute path that resolves to one or more storage devices.</param>
        public DiskInfo(string path) : this(new DriveInfo(Directory.GetDirectoryRoot(path)))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DiskInfo"/> class.
        /// </summary>
        /// <param name="driveInfo">Provides disk information about the device.</param>
        public DiskInfo(DriveInfo driveInfo) : this(driveInfo.RootDirectory.FullName, driveInfo.TotalSize, driveInfo.AvailableFreeSpace)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DiskInfo"/> class.
        /// </summary>
        /// <param name="rootPath">The root directory of the storage device.</param>
        /// <param name="totalBytes">The total size of the storage device, in bytes.</param>
        /// <param name="freeBytes">The amount of available free space on the device, in bytes.</param>
        public DiskInfo(string rootPath, long totalBytes, long freeBytes)
        {
            // These values are a snapshot taken at construction. Free space is not refreshed
            // afterwards.
            RootPath = rootPath;
            TotalBytes = totalBytes;
            FreeBytes = freeBytes;
        }

        /// <summary>
        /// Gets the instance for the system disk.
        /// </summary>
        public static DiskInfo SystemDisk { get; } = new DiskInfo(Environment.SystemDirectory);

        /// <summary>
        /// Gets the root directory of the storage device.
        /// </summary>
        public string RootPath { get; }

        /// <summary>
        /// Gets the amount of available free space on the device, in bytes.
        /// </summary>
        public long FreeBytes { get; }

        /// <summary>
        /// Gets the total size of the device, in bytes.
        /// </summary>
        public long TotalBytes { get; }
    }
}
