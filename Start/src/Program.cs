/*
 * Starts the executable in the Launcher folder next to this program, if it exists, then exits with
 * code 0 either way.
 */
namespace Start
{
    internal static class Program
    {
        public static void Main()
        {
            string launcherDir = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Launcher");
            string launcherPath = System.IO.Path.Combine(launcherDir, "3DXLauncher.exe");

            if (System.IO.File.Exists(launcherPath))
            {
                var psi = new System.Diagnostics.ProcessStartInfo();
                psi.FileName = launcherPath;
                // Relative paths in the launched program resolve against its own folder.
                psi.WorkingDirectory = launcherDir;
                psi.UseShellExecute = true;
                new System.Diagnostics.Process { StartInfo = psi }.Start();
            }

            // Does not wait for the started process.
            System.Environment.Exit(0);
        }
    }
}
