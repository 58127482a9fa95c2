/*
 * Test fixtures that copy the built release into a unique temporary folder, run the server script
 * under python3 on a shared port, and start programs with redirected console streams. Install owns
 * that folder, the server process and every Launcher it started; Dispose kills those launchers,
 * then the server, then any process whose command line contains the folder, and finally deletes
 * the folder. Launcher collects output lines on the process's reader threads into a list guarded
 * by its own lock and pulsed on each new line, so WaitFor can sleep until a matching line arrives.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// The launcher's runs share the update server's port, and the engine stand-in is one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A fresh copy of the release that stubs/release.sh lays out in out/: install root, server data, and a desktop
/// folder of its own for the windows of the processes it starts.
/// </summary>
internal sealed class Install : IDisposable
{
    /// <summary>
    /// Names of files and folders in the release layout, used as they stand; tests build every path
    /// from them rather than from literal names.
    /// </summary>
    public const string ContentFolder = "1200106622", LauncherExe = "1200106996", SettingsFile = "1200106510",
        ListFile = "1200106158", ToolFile = "1200106117", GameFolder = "1200106868", GameExe = "1200106204",
        ArchivesFolder = "1200106231", GameArchive = "1200106185", UpdateFolder = "1200106575";

    public static readonly string Repo = FindRepo();
    public static readonly string Release = Path.Combine(Repo, "out");
    /// <summary>
    /// UPDATE_SERVER_PORT overrides the default 18080; a value that is not a number makes int.Parse
    /// throw when the class is first used.
    /// </summary>
    public static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("UPDATE_SERVER_PORT") ?? "18080");

    public readonly string Dir, Root, Server, Desktop;
    private readonly List<Launcher> started = new List<Launcher>();
    private Process server;

    public Install()
    {
        // A new GUID per instance keeps each test's files apart, and Dispose's pkill matches
        // processes by this unique path.
        Dir = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
        Root = Path.Combine(Dir, "root");
        Server = Path.Combine(Dir, "server");
        Desktop = Path.Combine(Dir, "desktop");
        Directory.CreateDirectory(Desktop);
        // Copy fails the test if cp exits nonzero, for example when out/ has not been built by
        // stubs/release.sh.
        Copy(Path.Combine(Release, "root"), Root);
        Copy(Path.Combine(Release, "server"), Server);
    }

    public string Content => Path.Combine(Root, ContentFolder);

    public string Game => Path.Combine(Root, GameFolder);

    public void InstallGame(int version)
    {
        // Game must not exist yet: cp -a into an existing folder would put the version folder
        // inside it instead of making Game its copy.
        Copy(Path.Combine(Release, "games", version.ToString()), Game);
    }

    public static void Edit(string path, string from, string to)
    {
        string text = File.ReadAllText(path);
        // Asserting the old text first makes a stale pattern fail the test instead of leaving the
        // file unchanged; Replace then changes every occurrence.
        Assert.Contains(from, text);
        File.WriteAllText(path, text.Replace(from, to));
    }

    /// <summary>
    /// Puts a file into the launcher's folder and its checksum list, so that the launcher's own check still passes.
    /// </summary>
    public void ReplaceLauncherFile(string name, string text)
    {
        string path = Path.Combine(Content, name);
        // The hash is taken before the write, so the list entry to swap is found by the value it
        // holds now.
        string before = Sha256(path);
        File.WriteAllText(path, text);
        // chmod makes the new text runnable as a script, which the patch tests rely on when they
        // put shell scripts here.
        Run("chmod", "+x \"" + path + "\"");
        Edit(Path.Combine(Content, ListFile), before, Sha256(path));
    }

    public static string Sha256(string path)
    {
        using (var sha = System.Security.Cryptography.SHA256.Create())
        {
            // BitConverter gives uppercase pairs joined by dashes; dropping the dashes and
            // lowering yields 64 lowercase hex digits, the form Edit must find in the list.
            return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
        }
    }

    public void StartServer(int bytesPerSecond = 0)
    {
        // Any earlier server is killed first so the port is free for the new one.
        StopServer();
        // The script gets the server data folder, the port and bytesPerSecond as its arguments; 0
        // is the default used by every test that does not pass a rate.
        var info = new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\" {2} {3}", Path.Combine(Repo, "stubs", "server.py"), Server, Port, bytesPerSecond))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        server = Process.Start(info);
        // ReadLine blocks until the script prints its first line, so the launcher is not started
        // before the script reports serving; any other first line fails the test.
        Assert.StartsWith("serving", server.StandardOutput.ReadLine());
    }

    public void StopServer()
    {
        if (server != null && !server.HasExited)
        {
            server.Kill();
            server.WaitForExit();
        }
        server = null;
    }

    /// <summary>
    /// Starts the launcher from its content folder, or another program of the install root.
    /// </summary>
    public Launcher Start(string path = null, string arguments = "")
    {
        path = path ?? Path.Combine(Content, LauncherExe);
        // The working directory is the program's own folder, and the desktop folder is handed on
        // through the environment.
        var launcher = new Launcher(path, arguments, Path.GetDirectoryName(path), Desktop);
        // Kept so Dispose can kill it even when the test fails before it exits.
        started.Add(launcher);
        return launcher;
    }

    public void Dispose()
    {
        foreach (Launcher launcher in started)
        {
            launcher.Dispose();
        }
        StopServer();
        // pkill -f matches whole command lines containing the unique folder path, which also
        // reaches processes started by the launcher that are not tracked in started.
        Run("pkill", "-f \"" + Dir + "\"");
        // Errors while deleting are swallowed so cleanup cannot replace a test's own result or
        // failure.
        try
        {
            Directory.Delete(Dir, true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// cp -a keeps the files' modes (run bits).
    /// </summary>
    public static void Copy(string from, string to)
    {
        // cp needs the parent of the target to exist; the target itself is created by the copy.
        Directory.CreateDirectory(Path.GetDirectoryName(to));
        Assert.Equal(0, Run("cp", string.Format("-a \"{0}\" \"{1}\"", from, to)));
    }

    public static int Run(string file, string arguments)
    {
        // Without a shell the file is run directly, and its output is not redirected, so it goes
        // to the test runner's console.
        using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    private static string FindRepo()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        // Climbs from the test binary's folder until stubs/release.sh is found; if no parent has
        // it, GetDirectoryName finally returns null and Path.Combine throws ArgumentNullException.
        while (!File.Exists(Path.Combine(dir, "stubs", "release.sh")))
        {
            // BaseDirectory ends with a separator, and GetDirectoryName of a path ending with one
            // returns that same folder, so the trim is what lets the loop climb.
            dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
        }
        return dir;
    }
}

/// <summary>
/// A running program with its console: the lines it prints (the launcher's screen), its standard input (buttons and
/// quit) and its exit code. Waits read the lines in order.
/// </summary>
internal sealed class Launcher : IDisposable
{
    private readonly Process process;
    private readonly List<string> lines = new List<string>();
    private readonly StringBuilder errors = new StringBuilder();
    /// <summary>
    /// Index of the first line WaitFor has not scanned yet; it only ever grows.
    /// </summary>
    private int next;

    public Launcher(string path, string arguments, string workingDirectory, string desktop)
    {
        var info = new ProcessStartInfo(path, arguments)
        {
            UseShellExecute = false,
            WorkingDirectory = workingDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        info.EnvironmentVariables["DESKTOP_WINDOWS_DIR"] = desktop;
        process = new Process { StartInfo = info };
        process.OutputDataReceived += (sender, e) =>
        {
            // A null Data marks the end of the stream and is not stored as a line.
            if (e.Data != null)
            {
                lock (lines)
                {
                    lines.Add(e.Data);
                    // Wakes any WaitFor blocked in Monitor.Wait so it scans the new line.
                    Monitor.PulseAll(lines);
                }
            }
        };
        process.ErrorDataReceived += (sender, e) =>
        {
            lock (errors)
            {
                errors.AppendLine(e.Data);
            }
        };
        process.Start();
        // The asynchronous reads can only begin after Start; they keep both pipes drained so the
        // program does not block on a full buffer.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public bool HasExited => process.HasExited;

    public string Errors
    {
        get
        {
            lock (errors)
            {
                return errors.ToString();
            }
        }
    }

    /// <summary>
    /// Waits for the next line, after the one the last wait found, that contains text; fails with the output so far.
    /// </summary>
    public string WaitFor(string text, int seconds = 30)
    {
        // The deadline is fixed once, so wakeups caused by lines that do not match never extend
        // the wait.
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        lock (lines)
        {
            while (true)
            {
                // Lines passed over here are never scanned again, so a later WaitFor cannot match
                // text that was printed before the line this one returns.
                for (; next < lines.Count; next++)
                {
                    if (lines[next].Contains(text))
                    {
                        // Returns the matched line and moves next past it, so the next wait starts
                        // after it.
                        return lines[next++];
                    }
                }
                TimeSpan left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                {
                    // The failure message carries the last 40 output lines and at most the last
                    // 4000 characters of standard error.
                    throw new Xunit.Sdk.XunitException(string.Format("No line with \"{0}\" in {1} s.\nOutput:\n{2}\nErrors:\n{3}", text, seconds,
                        string.Join("\n", lines.Skip(Math.Max(0, lines.Count - 40))), Tail(Errors)));
                }
                // Wait releases the lock while sleeping and returns on a pulse or when the time
                // left runs out; the loop then rescans from next.
                Monitor.Wait(lines, left);
            }
        }
    }

    public bool Printed(string text)
    {
        lock (lines)
        {
            // Unlike WaitFor this ignores next and checks every line received so far.
            return lines.Any(line => line.Contains(text));
        }
    }

    public void Send(string line)
    {
        process.StandardInput.WriteLine(line);
        // Flushing sends the line at once instead of leaving it in the writer's buffer.
        process.StandardInput.Flush();
    }

    public int WaitForExit(int seconds = 30)
    {
        if (!process.WaitForExit(seconds * 1000))
        {
            // The process is still running, so output can still arrive; the lock keeps the list
            // steady while it is joined into the message.
            lock (lines)
            {
                throw new Xunit.Sdk.XunitException(string.Format("Still running after {0} s.\nOutput:\n{1}\nErrors:\n{2}", seconds,
                    string.Join("\n", lines.Skip(Math.Max(0, lines.Count - 40))), Tail(Errors)));
            }
        }
        return process.ExitCode;
    }

    private static string Tail(string text)
    {
        // Keeps the last 4000 characters, e.g. of 5000 it drops the first 1000.
        return text.Length > 4000 ? text.Substring(text.Length - 4000) : text;
    }

    public void Dispose()
    {
        try
        {
            // HasExited or Kill can throw if the process is already gone or was never started;
            // disposal ignores that.
            if (!process.HasExited)
            {
                process.Kill();
            }
        }
        catch
        {
        }
    }
}
