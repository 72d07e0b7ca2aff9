/*
 * Copies a file that another process holds open by reading its clusters straight from the raw
 * volume. The file is opened for attribute access only, which is enough to ask NTFS for its extent
 * list. Each extent's clusters are then read from the volume named by the path's drive letter and
 * appended to the destination in order.
 */
using System;
using System.IO;
using DeviceIOControlLib.Wrapper;
using Microsoft.Win32.SafeHandles;
using RawDiskLib;

namespace Core.RawDisk;

internal static class RawDiskUtils
{
    /// <summary>
    /// 0x80 is the Win32 FILE_READ_ATTRIBUTES right, cast to FileAccess because that enum has no
    /// such member.
    /// </summary>
    private const uint FileReadAttributes = 0x80;
    private const uint FileFlagNoBuffering = 0x20000000;

    /// <summary>
    /// Copies a locked file from NTFS raw disk
    /// </summary>
    /// <param name="sourceFile">FQP to source file e.g. C:\Windows\System32\config\COMPONENTS</param>
    /// <param name="dstFile">FQP to destination file e.g. COMPONENTS</param>
    public static void CopyFile(string sourceFile, string dstFile)
    {
        using SafeFileHandle sourceFileHandle = Win32Helper.CreateFile(sourceFile,
            (FileAccess)FileReadAttributes, FileShare.ReadWrite, IntPtr.Zero,
            FileMode.Open, FileAttributes.Normal | (FileAttributes)FileFlagNoBuffering, IntPtr.Zero);

        if (sourceFileHandle.IsInvalid)
        {
            throw new ArgumentException("Invalid file: " + sourceFile);
        }
        
        var filesystemDeviceWrapper = new FilesystemDeviceWrapper(sourceFileHandle, false);
        var fileSegments = filesystemDeviceWrapper.FileSystemGetRetrievalPointers();
        
        // The volume comes from the first character, so the source must be a drive-letter path
        // such as C:\Windows.
        using var diskStream = new RawDiskLib.RawDisk(char.ToUpper(sourceFile[0]), FileAccess.Read);
        
        using var fileStream = new FileStream(dstFile, FileMode.Create);
        foreach (var extentInfo in fileSegments)
        {
            // Reads extents in chunks of at most 10000 clusters, each starting at the extent's
            // logical cluster number plus the offset; a 25000-cluster extent reads 10000, 10000
            // and then 5000.
            for (ulong i = 0; i < extentInfo.Size; i += 10000)
            {
                var clusterCount = (int) Math.Min(10000, extentInfo.Size - i);
                var bytes = diskStream.ReadClusters((long) (extentInfo.Lcn + i), clusterCount);
                fileStream.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
