// Stand-in for the Windows desktop plugin (window title, frameless window, dragging, taskbar
// progress, the list of open windows); the calls that only change the look do nothing here. Each process's window is one file in a folder shared by the
// processes of this machine: DESKTOP_WINDOWS_DIR, or desktop-windows in the temp folder. The file is
// named by the process id; line 1 is the window title, line 2 the executable path.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

public static class Window
{
    public enum TaskbarColor
    {
        Loading,
        Yellow,
        Red,
        Green,
    }

    public static class Taskbar
    {
        public static void ResetProgress()
        {
        }

        public static void SetProgress(float value)
        {
        }

        public static void SetProgressColor(TaskbarColor color)
        {
        }

        public static void UpdateProgressValue(float value)
        {
        }
    }

    private static readonly object entryLock = new object();
    private static bool removeOnExit;

    /// <summary>
    /// Writes or replaces this process's window entry; it is removed when the process exits.
    /// </summary>
    public static void SetTitle(string title)
    {
        lock (entryLock)
        {
            string folder = OpenWindowGetter.Folder;
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, Process.GetCurrentProcess().Id.ToString());
            string temp = path + ".tmp";
            File.WriteAllText(temp, title + "\n" + Process.GetCurrentProcess().MainModule.FileName + "\n");
            if (File.Exists(path))
            {
                File.Replace(temp, path, null);
            }
            else
            {
                File.Move(temp, path);
            }

            if (!removeOnExit)
            {
                removeOnExit = true;
                AppDomain.CurrentDomain.ProcessExit += (sender, args) => File.Delete(path);
            }
        }
    }

    public static void AboveRendering()
    {
    }

    public static void GrabStart()
    {
    }

    public static void GrabEnd()
    {
    }

    public static void FlashUntilFocus(int count)
    {
    }
}

public static class BorderlessWindow
{
    public static void SetFramelessWindow()
    {
    }
}

public static class OpenWindowGetter
{
    public static string Folder
    {
        get
        {
            string folder = Environment.GetEnvironmentVariable("DESKTOP_WINDOWS_DIR");
            return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "desktop-windows") : folder;
        }
    }

    /// <summary>
    /// Open windows by process id: Item1 is the title, Item2 the executable path. Entries of
    /// processes that no longer run are removed.
    /// </summary>
    public static IDictionary<IntPtr, Tuple<string, string>> GetOpenWindows()
    {
        var windows = new Dictionary<IntPtr, Tuple<string, string>>();
        if (!Directory.Exists(Folder))
        {
            return windows;
        }

        foreach (string path in Directory.GetFiles(Folder))
        {
            int pid;
            if (!int.TryParse(Path.GetFileName(path), out pid))
            {
                continue;
            }

            try
            {
                if (!Directory.Exists("/proc/" + pid))
                {
                    File.Delete(path);
                    continue;
                }

                string[] lines = File.ReadAllLines(path);
                if (lines.Length >= 2)
                {
                    windows[new IntPtr(pid)] = Tuple.Create(lines[0], lines[1]);
                }
            }
            catch (IOException)
            {
                // The entry went away while it was read.
            }
        }
        return windows;
    }
}
