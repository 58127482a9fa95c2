// Stand-in for the Windows desktop plugin (window title, frameless window, dragging, taskbar
// progress, the list of open windows). Each process's window is one file in a folder shared by the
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
        /// <summary>
        /// Progress shown on the taskbar button, 0..1.
        /// </summary>
        public static float Progress { get; private set; }

        public static TaskbarColor Color { get; private set; }

        public static void ResetProgress()
        {
            Progress = 0f;
        }

        public static void SetProgress(float value)
        {
            Progress = value;
        }

        public static void SetProgressColor(TaskbarColor color)
        {
            Color = color;
        }

        public static void UpdateProgressValue(float value)
        {
            Progress = value;
        }
    }

    private static readonly object entryLock = new object();
    private static bool removeOnExit;

    public static string Title { get; private set; }

    public static bool IsAboveRendering { get; private set; }

    public static bool IsGrabbed { get; private set; }

    public static int FlashCount { get; private set; }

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
            Title = title;

            if (!removeOnExit)
            {
                removeOnExit = true;
                AppDomain.CurrentDomain.ProcessExit += (sender, args) => File.Delete(path);
            }
        }
    }

    public static void AboveRendering()
    {
        IsAboveRendering = true;
    }

    public static void GrabStart()
    {
        IsGrabbed = true;
    }

    public static void GrabEnd()
    {
        IsGrabbed = false;
    }

    public static void FlashUntilFocus(int count)
    {
        FlashCount = count;
    }
}

public static class BorderlessWindow
{
    public static bool IsFrameless { get; private set; }

    public static void SetFramelessWindow()
    {
        IsFrameless = true;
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
