/*
 * Checks that ThumbnailUtility.Trim reports success once the process heap holds freed memory it
 * can give back.
 */
using System;
using System.Runtime.InteropServices;
using ThumbnailGenerator;
using Xunit;

public class ThumbnailUtilityTests
{
    [Fact]
    public void Trim_ReleasesFreedHeapMemory()
    {
        // 4096 blocks of 16 KiB, 64 MiB in all, are allocated and then freed, so the heap has free
        // memory for Trim to return.
        IntPtr[] blocks = new IntPtr[4096];
        for (int i = 0; i < blocks.Length; i++)
        {
            blocks[i] = Marshal.AllocHGlobal(16 * 1024);
        }
        foreach (IntPtr block in blocks)
        {
            Marshal.FreeHGlobal(block);
        }
        Assert.True(ThumbnailUtility.Instance.Trim());
    }
}
