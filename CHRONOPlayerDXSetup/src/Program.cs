/*
 * Runs dxsetup.exe from the startup folder and waits for it to finish. Returns 0 only if it exits
 * with code 0 and D3DX9_42.dll then exists in the system folder; any other outcome returns -1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace CHRONOPlayerDXSetup
{
    class Program
    {
        const string CHECK_FILE_NAME = "D3DX9_42.dll";

        static int Main(string[] args)
        {
            string dxpath = Application.StartupPath;
            dxpath = Path.Combine(dxpath, @"dxsetup.exe");

            ProcessStartInfo psi = new ProcessStartInfo(dxpath);
            psi.CreateNoWindow = true;
            psi.ErrorDialog = true;
            psi.WorkingDirectory = Application.StartupPath;
            
            Process p = null;
            try
            {
                p = Process.Start(psi);

                p.WaitForExit();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex.Message);
            }

            // p stays null if Process.Start threw, so a failed launch falls through to -1.
            if (p != null && p.ExitCode == 0)
            {
                dxpath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System);

                dxpath = Path.Combine(dxpath, CHECK_FILE_NAME);

                // A zero exit code is not enough; the checked DLL must also be present.
                if (!File.Exists(dxpath))
                {
                    return -1;
                }

                return 0;
            }

            return -1;
        }
    }
}
