/*
 * Runs the setup program CHRONOPlayerDXSetup.exe under mono from different working folders and
 * checks its exit code and whether D3DX9_42.dll appears.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class SetupTests
{
    static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string Exe = Path.Combine(Output, "CHRONOPlayerDXSetup.exe");
    static readonly string Library = Path.Combine(Output, "D3DX9_42.dll");

    /// <summary>
    /// Starts the program with mono in the given working directory, waits for it to end and returns
    /// its exit code; the path is quoted so that spaces in it survive.
    /// </summary>
    static int Run(string exe, string directory)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\"");
        start.WorkingDirectory = directory;
        start.UseShellExecute = false;
        using (Process process = Process.Start(start))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Creates a new folder with a random name under the temp path, so each test works in a folder
    /// of its own.
    /// </summary>
    static string EmptyFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// From the output folder the run must exit 0 and leave D3DX9_42.dll there; the finally block
    /// removes the file so other tests start without it.
    /// </summary>
    [Fact]
    public void Setup_SucceedsFromItsOutputFolder()
    {
        try
        {
            Assert.Equal(0, Run(Exe, Output));
            Assert.True(File.Exists(Library));
        }
        finally
        {
            File.Delete(Library);
        }
    }

    /// <summary>
    /// With an empty working folder the run must exit 255; the finally block deletes the output
    /// folder's library as well as the temp folder.
    /// </summary>
    [Fact]
    public void Setup_FailsWhenTheLibraryIsNotInTheCurrentFolder()
    {
        string folder = EmptyFolder();
        try
        {
            Assert.Equal(255, Run(Exe, folder));
        }
        finally
        {
            File.Delete(Library);
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// A copy of the program alone in an empty folder must exit 255 and leave no D3DX9_42.dll
    /// beside it.
    /// </summary>
    [Fact]
    public void Setup_FailsWithoutTheInstaller()
    {
        string folder = EmptyFolder();
        try
        {
            string copy = Path.Combine(folder, "CHRONOPlayerDXSetup.exe");
            File.Copy(Exe, copy);
            Assert.Equal(255, Run(copy, folder));
            Assert.False(File.Exists(Path.Combine(folder, "D3DX9_42.dll")));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
