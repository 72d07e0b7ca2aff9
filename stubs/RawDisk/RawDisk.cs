// Stand-in for RawDiskLib and DeviceIOControlLib: they read a Windows volume device cluster by
// cluster, which this machine does not have. Each call refuses with PlatformNotSupportedException,
// so the caller's own error path runs.
using System;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace RawDiskLib
{
    public class RawDisk : IDisposable
    {
        public RawDisk(char driveLetter, FileAccess access)
        {
            throw new PlatformNotSupportedException($"Raw access to volume {driveLetter}: needs a Windows volume device");
        }

        public byte[] ReadClusters(long cluster, int count)
        {
            throw new PlatformNotSupportedException("Reading clusters needs a Windows volume device");
        }

        public void Dispose()
        {
        }
    }
}

namespace DeviceIOControlLib.Wrapper
{
    public class FileExtentInfo
    {
        public ulong Lcn { get; set; }
        public ulong Size { get; set; }
    }

    public class FilesystemDeviceWrapper
    {
        public FilesystemDeviceWrapper(SafeFileHandle handle, bool ownsHandle)
        {
        }

        public FileExtentInfo[] FileSystemGetRetrievalPointers()
        {
            throw new PlatformNotSupportedException("Retrieval pointers need an NTFS volume device");
        }
    }
}
