// Stand-in for the graphics runtime's redistributable installer (dxsetup.exe), which this machine
// lacks. It does the one thing the setup program checks for: it puts D3DX9_42.dll (an empty
// placeholder) into the system folder, and exits non-zero when it cannot write it. Under Mono that
// folder path is empty, so the file lands in the working directory.
using System;
using System.IO;

class Program
{
    static int Main()
    {
        try
        {
            File.WriteAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "D3DX9_42.dll"), new byte[0]);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
