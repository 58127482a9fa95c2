// Stand-in for the native 7-Zip plugin: hands the work on to Debian's 7z (p7zip-full). 7z keeps the
// files' Unix modes as the archive stores them. The counters describe the last extraction in the
// process; the extraction runs on a worker thread while they are read on the main thread.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

public static class SevenZipNative
{
    /// <summary>
    /// Paths of the files (not folders) in the archive last read by get7zInfo; null when it could
    /// not be read.
    /// </summary>
    public static List<string> ninfo;

    private static readonly object processLock = new object();
    private static Process running;
    private static bool cancelled;
    private static long bytesRead;
    private static long bytesWritten;

    public static ulong getBytesRead()
    {
        return (ulong)Interlocked.Read(ref bytesRead);
    }

    public static ulong getBytesWritten()
    {
        return (ulong)Interlocked.Read(ref bytesWritten);
    }

    /// <summary>
    /// Total uncompressed size of the archive's files; fills ninfo with their paths. tempPath is not
    /// used.
    /// </summary>
    public static ulong get7zInfo(string archive, string tempPath)
    {
        ulong total;
        ninfo = ListFiles(archive, out total);
        return total;
    }

    /// <summary>
    /// Extracts the archive into outDir and writes the extracted file count into progress[0] as it
    /// grows. Returns 1 when done or cancelled, -1 when the archive is missing, -6 on a data error
    /// and -2 on any other failure. largeFiles and buffer are not used; entry, when given, extracts
    /// only that entry.
    /// </summary>
    public static int doDecompress7zip(string archive, string outDir, int[] progress, bool largeFiles, bool fullPaths, string entry, byte[] buffer)
    {
        Interlocked.Exchange(ref bytesRead, 0);
        Interlocked.Exchange(ref bytesWritten, 0);
        SetProgress(progress, 0);
        lock (processLock)
        {
            cancelled = false;
        }

        if (!File.Exists(archive))
        {
            return -1;
        }

        long archiveLength = new FileInfo(archive).Length;
        ulong listed;
        ListFiles(archive, out listed);
        long total = (long)listed;

        var arguments = new List<string> { fullPaths ? "x" : "e", "-y", "-bsp1", "-bb1", "-o" + outDir, archive };
        if (entry != null)
        {
            arguments.Add(entry);
        }

        // 7z names each entry as it begins ("- path", folders ending in '/'), after the progress
        // text it erases with backspaces; a file is done when the next entry begins or 7z ends.
        int filesDone = 0;
        bool fileOpen = false;
        var errors = new StringBuilder();
        Action<string> onOutput = line =>
        {
            string text = line.Substring(line.LastIndexOf('\b') + 1);
            if (!text.StartsWith("- "))
            {
                return;
            }
            if (fileOpen)
            {
                filesDone++;
                SetProgress(progress, filesDone);
            }
            fileOpen = !text.EndsWith("/");
        };
        Action whileRunning = () =>
        {
            long written = FolderSize(outDir);
            Interlocked.Exchange(ref bytesWritten, written);
            Interlocked.Exchange(ref bytesRead, total > 0 ? archiveLength * Math.Min(written, total) / total : 0);
        };

        int exitCode = Run7z(arguments.ToArray(), onOutput, line => { lock (errors) errors.AppendLine(line); }, whileRunning);
        whileRunning();

        lock (processLock)
        {
            if (cancelled)
            {
                return 1;
            }
        }

        if (exitCode == 0)
        {
            if (fileOpen)
            {
                SetProgress(progress, filesDone + 1);
            }
            Interlocked.Exchange(ref bytesRead, archiveLength);
            return 1;
        }

        string errorText = errors.ToString();
        return errorText.Contains("Data Error") || errorText.Contains("CRC Failed") ? -6 : -2;
    }

    /// <summary>
    /// Ends a running extraction early; doDecompress7zip then returns 1.
    /// </summary>
    public static void sevenZcancel()
    {
        lock (processLock)
        {
            if (running == null)
            {
                return;
            }

            cancelled = true;
            try
            {
                running.Kill();
            }
            catch (InvalidOperationException)
            {
                // It has already ended.
            }
        }
    }

    /// <summary>
    /// Paths of the archive's files (not folders) and their total size; null when it can't be read.
    /// </summary>
    private static List<string> ListFiles(string archive, out ulong total)
    {
        total = 0;
        if (!File.Exists(archive))
        {
            return null;
        }

        var output = new StringBuilder();
        if (Run7z(new[] { "l", "-slt", archive }, line => output.AppendLine(line), null) != 0)
        {
            return null;
        }

        // Entries follow the "----------" line as blocks of "Key = value" lines split by blank lines.
        var files = new List<string>();
        bool inEntries = false;
        string path = null, attributes = "";
        ulong size = 0;
        foreach (string line in (output + "\n").Split('\n'))
        {
            string text = line.TrimEnd('\r');
            if (text == "----------")
            {
                inEntries = true;
                continue;
            }
            if (!inEntries)
            {
                continue;
            }

            if (text.Length == 0)
            {
                if (path != null && !attributes.Split(' ')[0].Contains("D"))
                {
                    files.Add(path);
                    total += size;
                }
                path = null;
                attributes = "";
                size = 0;
            }
            else if (text.StartsWith("Path = "))
            {
                path = text.Substring(7);
            }
            else if (text.StartsWith("Size = "))
            {
                ulong.TryParse(text.Substring(7), out size);
            }
            else if (text.StartsWith("Attributes = "))
            {
                attributes = text.Substring(13);
            }
        }
        return files;
    }

    private static int Run7z(string[] arguments, Action<string> onOutput, Action<string> onError, Action whileRunning = null)
    {
        var process = new Process();
        process.StartInfo.FileName = "7z";
        process.StartInfo.Arguments = string.Join(" ", Array.ConvertAll(arguments, a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.OutputDataReceived += (sender, args) =>
        {
            if (args.Data != null)
            {
                onOutput(args.Data);
            }
        };
        process.ErrorDataReceived += (sender, args) =>
        {
            if (args.Data != null && onError != null)
            {
                onError(args.Data);
            }
        };

        try
        {
            lock (processLock)
            {
                process.Start();
                if (whileRunning != null)
                {
                    running = process;
                }
            }
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            while (!process.WaitForExit(100))
            {
                whileRunning?.Invoke();
            }
            process.WaitForExit();
            return process.ExitCode;
        }
        finally
        {
            lock (processLock)
            {
                if (running == process)
                {
                    running = null;
                }
            }

            // A thread aborted mid-way leaves no 7z behind.
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            catch (InvalidOperationException)
            {
            }
            process.Close();
        }
    }

    private static void SetProgress(int[] progress, int files)
    {
        if (progress != null && progress.Length > 0)
        {
            Volatile.Write(ref progress[0], files);
        }
    }

    private static long FolderSize(string folder)
    {
        long size = 0;
        try
        {
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                size += new FileInfo(file).Length;
            }
        }
        catch (IOException)
        {
            // Not created yet, or changing while it is read.
        }
        return size;
    }
}
