using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using DEvent = HttpDownloader.DownloadEvent;
using DState = HttpDownloader.DownloadState;
using XEvent = SevenZExtractor.EEventType;
using PState = FilePatcher.EState;
using PError = PatcherHelper.EErrorType;

/// <summary>
/// The launcher's classes run in this process, driven through the engine stand-in's frame loop.
/// </summary>
public class EngineLoopTests : IDisposable
{
    /// <summary>
    /// Every server that Serve starts uses this port; the refused-port tests use 18091, where no
    /// test starts a server.
    /// </summary>
    private const int Port = 18090;
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder name.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "engine-loop-" + Guid.NewGuid().ToString("N"));

    public EngineLoopTests()
    {
        // The reset runs both here and in Dispose, so no test sees objects, handlers or frame time
        // left behind by another.
        Engine.Reset();
        Directory.CreateDirectory(dir);
    }

    public void Dispose()
    {
        Engine.Reset();
        Directory.Delete(dir, true);
    }

    private static T Add<T>(string name, GameObject parent = null) where T : Component
    {
        var go = new GameObject(name);
        // With no parent, null is passed, leaving the object at the root.
        go.transform.SetParent(parent?.transform);
        return go.AddComponent<T>();
    }

    private static byte[] RandomBytes(int length)
    {
        var bytes = new byte[length];
        // The generator is seeded with the length, so the same length always gives the same bytes;
        // the extraction test relies on this to rebuild the expected file instead of keeping it.
        new System.Random(length).NextBytes(bytes);
        return bytes;
    }

    [Fact]
    public void Decorations_SpinPulseAndTheDarkScreenFadesThenGoes()
    {
        var star = new GameObject("Star");
        foreach (string name in new[] { "StarOut", "StarIn", "StarLit1", "StarLit2", "StarLit3" })
        {
            Add<Image>(name, star);
        }
        star.AddComponent<StarAnimation>();
        Image glow = Add<Image>("Glow");
        glow.gameObject.AddComponent<UIGlowAnimation>();
        CanvasGroup logo = Add<CanvasGroup>("Logo");
        // Half a turn on, so the alpha starts below the clamp at 1.
        logo.gameObject.AddComponent<UIScaleAndAlphaAnim>().shiftAlpha = (float)Math.PI;
        CanvasGroup dark = Add<CanvasGroup>("DarkScreen");
        dark.alpha = 1f;
        dark.gameObject.AddComponent<UIDarkScreen>();
        Transform starOut = star.transform.Find("StarOut");

        // Runs just past 0.05 s to take a first snapshot of the star rotation and the glow and
        // logo alphas; the later assertions compare against it.
        Engine.RunUntil(() => Time.time > 0.05f, 1);
        Quaternion rotation = starOut.localRotation;
        float glowAlpha = glow.color.a, logoAlpha = logo.alpha;
        Engine.RunUntil(() => dark.alpha < 1f, 1);
        // The fade must not start before 0.15 s, and the object must still exist once the alpha
        // drops below 1.
        Assert.True(dark != null && dark.alpha > 0f && Time.time >= 0.15f);
        // The component compares equal to null once its object is destroyed; the whole fade and
        // removal must fit within 0.34 to 1.2 s.
        Assert.True(Engine.RunUntil(() => dark == null, 2));
        Assert.InRange(Time.time, 0.34f, 1.2f);

        Assert.NotEqual(rotation, starOut.localRotation);
        Assert.InRange(star.transform.Find("StarLit2").GetComponent<Image>().color.a, 0.75f, 0.95f);
        Assert.True(glow.color.a > glowAlpha);
        Assert.True(logo.alpha < logoAlpha);
    }

    // MARK: - HttpDownloader

    private HttpDownloader NewDownloader(int port, List<DEvent> events)
    {
        // The temp folder path needs the trailing separator, and recreating it first means no
        // partial file from an earlier download is reused.
        FileDownloaderManager.fullPathTempFolderLocation = dir + Path.DirectorySeparatorChar;
        FileDownloaderManager.RecreateTempFolder();
        var downloader = new HttpDownloader("http://127.0.0.1:" + port + "/data.bin");
        downloader.OnStatusChanged += (d, e) =>
        {
            // Progress events are left out so the recorded list can be compared as a whole
            // sequence.
            if (e != DEvent.DownloadProgress)
            {
                events.Add(e);
            }
        };
        return downloader;
    }

    [Fact]
    public void Download_AgainstRefusedPort_RestartsOnceAtOnce_ThenEvery5s_ThenPausesWithHttpError()
    {
        var events = new List<DEvent>();
        var times = new List<float>();
        var retries = new List<int>();
        HttpDownloader downloader = NewDownloader(18091, events);
        // This second handler records every event, including progress events. Its lists line up
        // with events only because a refused port never produces progress.
        downloader.OnStatusChanged += (d, e) =>
        {
            times.Add(Time.time);
            retries.Add(d.GetRetryCount());
        };

        downloader.Start(true);
        Assert.True(Engine.RunUntil(() => events.Contains(DEvent.Error), 40));

        // The first error restarts at once; the next four wait 5 s each; the sixth pauses.
        DEvent S = DEvent.Started, R = DEvent.RestartAfterError;
        // The second Started comes with no RestartAfterError before it, which is the immediate
        // restart. Each later failure gives a RestartAfterError and then a Started. The retry
        // count rises at each restart notice, so the sixth failure reports Error with count 6.
        Assert.Equal(new[] { S, S, R, S, R, S, R, S, R, S, DEvent.Error }, events.ToArray());
        Assert.Equal(new[] { 0, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6 }, retries.ToArray());
        // Under the 5 s wait; a process's first request takes about 1 s to be refused on Mono.
        Assert.True(times[1] - times[0] < 4f);
        // For i = 2, 4, 6 and 8, index i is a RestartAfterError and i + 1 the Started that follows
        // it, so each gap is the 5-second wait.
        for (int i = 2; i < 10; i += 2)
        {
            Assert.InRange(times[i + 1] - times[i], 5f, 5.5f);
        }
        Assert.Equal(DState.Paused, downloader.GetState());
        Assert.Equal(HttpDownloader.DownloadErrorKind.HttpError, downloader.GetError());
    }

    [Fact]
    public void Download_PausedWhileARestartWaits_StaysPaused()
    {
        var events = new List<DEvent>();
        HttpDownloader downloader = NewDownloader(18091, events);

        downloader.Start(true);
        Assert.True(Engine.RunUntil(() => events.Contains(DEvent.RestartAfterError), 10));
        downloader.Pause();
        // Running 6 s outlasts the 5-second wait, so a pending restart would have fired by then;
        // the list must end with Paused and no later Started.
        Engine.RunUntil(() => false, 6);

        Assert.Equal(DState.Paused, downloader.GetState());
        Assert.Equal(new[] { DEvent.Started, DEvent.Started, DEvent.RestartAfterError, DEvent.Paused }, events.ToArray());
    }

    /// <summary>
    /// Serves data.bin of random bytes from the folder served: the update server stand-in slowed to 100000 bytes per
    /// second, or Python's own file server, which ignores Range.
    /// </summary>
    private Process Serve(byte[] file, bool rangeIgnored = false)
    {
        string served = Path.Combine(dir, "served");
        Directory.CreateDirectory(served);
        File.WriteAllBytes(Path.Combine(served, "data.bin"), file);
        // -u keeps Python's output unbuffered, so the server's ready line reaches the pipe at
        // once. The case-insensitive check accepts both "Serving" from http.server and "serving".
        string arguments = rangeIgnored
            ? string.Format("-u -m http.server {0} --bind 127.0.0.1 --directory \"{1}\"", Port, served)
            : string.Format("\"{0}\" \"{1}\" {2} 100000", Path.Combine(Install.Repo, "stubs", "server.py"), served, Port);
        var server = Process.Start(new ProcessStartInfo("python3", arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        });
        // Reading the first line blocks until the server reports that it is listening, so no
        // download starts before the port is open.
        Assert.StartsWith("serving", server.StandardOutput.ReadLine(), StringComparison.OrdinalIgnoreCase);
        return server;
    }

    private static void Stop(Process server)
    {
        // Waiting for the exit frees the port before the next Serve on the same port.
        server.Kill();
        server.WaitForExit();
    }

    [Fact]
    public void Download_Paused_ResumesFromTheBytesOnDisk_OrIsResetDeletingTheTempFile()
    {
        byte[] file = RandomBytes(300000);
        Process server = Serve(file);
        try
        {
            var events = new List<DEvent>();
            HttpDownloader downloader = NewDownloader(Port, events);
            var received = new List<long>();
            downloader.OnProgress += (d, bytes, total) => received.Add(bytes);

            downloader.Start(true);
            // At about 100000 bytes per second, 60000 of the 300000 bytes arrive in roughly 0.6 s,
            // well before the end.
            Assert.True(Engine.RunUntil(() => downloader.GetProgressBytes() >= 60000, 10));
            downloader.Pause();
            long paused = downloader.GetProgressBytes();
            // Idle frames for 0.3 s confirm that no bytes arrive while the download is paused.
            Engine.RunUntil(() => false, 0.3f);
            Assert.Equal(DState.Paused, downloader.GetState());
            Assert.Equal(paused, downloader.GetProgressBytes());
            // Clearing the list makes received[0] the first progress after resuming. It must lie
            // just above the paused count (at most 2000 bytes more), which shows the download
            // resumed rather than started over.
            received.Clear();
            downloader.Start(true);
            Assert.True(Engine.RunUntil(() => downloader.GetState() == DState.Success, 15));

            Assert.Equal(new[] { DEvent.Started, DEvent.Paused, DEvent.Started, DEvent.Success }, events.ToArray());
            Assert.InRange(received[0], paused + 1, paused + 2000);
            Assert.Equal(file.Length, downloader.GetTotalBytes());
            Assert.Equal(file, File.ReadAllBytes(downloader.GetTempFilePath()));

            events.Clear();
            downloader = NewDownloader(Port, events);
            downloader.Start(true);
            Assert.True(Engine.RunUntil(() => downloader.GetProgressBytes() > 0, 10));
            downloader.Pause();
            Assert.True(File.Exists(downloader.GetTempFilePath()));
            // Reset after a pause must delete the partial file, return to Default with zero bytes,
            // and report Stopped.
            downloader.Reset();

            Assert.False(File.Exists(downloader.GetTempFilePath()));
            Assert.Equal(DState.Default, downloader.GetState());
            Assert.Equal(0, downloader.GetProgressBytes());
            Assert.Equal(new[] { DEvent.Started, DEvent.Paused, DEvent.Stopped }, events.ToArray());
        }
        finally
        {
            Stop(server);
        }
    }

    [Fact]
    public void Download_ResumedFromAServerThatIgnoresRange_StartsOverAndGetsTheWholeFile()
    {
        byte[] file = RandomBytes(300000);
        Process server = Serve(file);
        try
        {
            var events = new List<DEvent>();
            HttpDownloader downloader = NewDownloader(Port, events);
            downloader.Start(true);
            Assert.True(Engine.RunUntil(() => downloader.GetProgressBytes() >= 60000, 10));
            downloader.Pause();
            Stop(server);
            // The replacement server ignores Range, so the resumed request gets the whole file
            // from the start. The downloader must report Stopped and start again from zero, and
            // the result must match the source byte for byte, with no repeated prefix.
            server = Serve(file, true);
            downloader.Start(true);
            Assert.True(Engine.RunUntil(() => downloader.GetState() == DState.Success, 15));

            Assert.Equal(new[] { DEvent.Started, DEvent.Paused, DEvent.Started, DEvent.Stopped, DEvent.Started, DEvent.Success }, events.ToArray());
            Assert.Equal(file, File.ReadAllBytes(downloader.GetTempFilePath()));
        }
        finally
        {
            Stop(server);
        }
    }

    // MARK: - SevenZExtractor

    /// <summary>
    /// Packs data.bin of random bytes with Debian's 7z; under PPMd they take about 0.7 s per MB to
    /// unpack here. Returns an extractor of it into the folder out that records its events.
    /// </summary>
    private SevenZExtractor Pack(int bytes, string method, List<XEvent> events)
    {
        string src = Path.Combine(dir, "src"), archive = src + ".7z";
        Directory.CreateDirectory(src);
        File.WriteAllBytes(Path.Combine(src, "data.bin"), RandomBytes(bytes));
        // The shell changes into the source folder and adds ".", so the archive holds data.bin at
        // its root. -bd turns off 7z's progress indicator, and an empty method uses 7z's default
        // compression.
        Assert.Equal(0, Install.Run("sh", string.Format("-c \"cd '{0}' && 7z a -bd {1} '{2}' . >/dev/null\"", src, method, archive)));
        var extractor = new SevenZExtractor(archive, Path.Combine(dir, "out"));
        extractor.OnStatusUpdated += (x, e) => events.Add(e);
        return extractor;
    }

    [Fact]
    public void Extraction_ReportsStartedProgressSuccess()
    {
        var events = new List<XEvent>();
        SevenZExtractor extractor = Pack(600000, "-m0=PPMd", events);
        int succeeded = 0;
        extractor.OnExtractionSuccess += x => succeeded++;

        extractor.Start();
        // Waiting for either ending stops the wait as soon as the extraction fails, instead of
        // waiting out the full 20 s.
        Assert.True(Engine.RunUntil(() => events.Contains(XEvent.Success) || events.Contains(XEvent.Error), 20));

        Assert.Equal(XEvent.Started, events.First());
        Assert.Equal(XEvent.Success, events.Last());
        Assert.Contains(XEvent.ExtractionProgressBytesWritten, events);
        Assert.Equal(1, succeeded);
        Assert.Equal(SevenZExtractor.EState.Success, extractor.State);
        Assert.Equal(RandomBytes(600000), File.ReadAllBytes(Path.Combine(dir, "out", "data.bin")));
    }

    [Fact]
    public void Extraction_StoppedMidway_IsCancelledThenStopped_AndTheTargetIsRemoved()
    {
        var events = new List<XEvent>();
        // At about 0.7 s per MB under PPMd, 3 MB takes around 2 s to unpack, which leaves time to
        // stop midway.
        SevenZExtractor extractor = Pack(3000000, "-m0=PPMd", events);
        string target = extractor.PathExtractTo;

        extractor.Start();
        // The plugin's counters hold the last extraction's bytes at first, so the folder itself is watched.
        Assert.True(Engine.RunUntil(() => Directory.Exists(target) && Directory.GetFiles(target).Any(f => new FileInfo(f).Length > 0), 10));
        // Only the events after the stop are compared below, since progress events before it vary
        // in number.
        int stoppedAt = events.Count;
        // As from an Update: the monitor runs later in the same frame.
        extractor.Stop();
        Engine.Frame();
        Assert.True(Engine.RunUntil(() => extractor.State == SevenZExtractor.EState.Default, 10));

        Assert.Equal(new[] { XEvent.Cancelled, XEvent.Stopped }, events.Skip(stoppedAt).ToArray());
        // A stopped extraction removes its target folder; compare the bad-info case below, where
        // the target is kept.
        Assert.False(Directory.Exists(target));
    }

    [Fact]
    public void Extraction_OfADamagedArchive_ReportsDiskWriteError()
    {
        var events = new List<XEvent>();
        SevenZExtractor extractor = Pack(200000, "", events);
        byte[] bytes = File.ReadAllBytes(extractor.FilenameArchive);
        // Zeroing 1000 bytes in the middle damages the packed data while the archive can still be
        // opened.
        Array.Clear(bytes, bytes.Length / 2, 1000);
        File.WriteAllBytes(extractor.FilenameArchive, bytes);
        var errors = new List<SevenZExtractor.EErrorType>();
        extractor.OnExtractionError += (x, e) => errors.Add(e);

        extractor.Start();
        Assert.True(Engine.RunUntil(() => errors.Count > 0 || events.Contains(XEvent.Success), 20));

        Assert.Equal(XEvent.Error, events.Last());
        Assert.Equal(new[] { SevenZExtractor.EErrorType.DiskWrite }, errors.ToArray());
        // After an error the extractor returns to Default rather than staying in an error state.
        Assert.Equal(SevenZExtractor.EState.Default, extractor.State);
    }

    [Fact]
    public void Extraction_OfAnArchiveWhoseInfoCannotBeRead_ReportsBadInfo_AndLeavesTheTargetAlone()
    {
        string archive = Path.Combine(dir, "data.7z"), target = Path.Combine(dir, "out");
        File.WriteAllText(archive, "not an archive");
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "kept.txt"), "kept");
        var extractor = new SevenZExtractor(archive, target);
        var events = new List<XEvent>();
        extractor.OnStatusUpdated += (x, e) => events.Add(e);

        extractor.Start();
        // A fixed 2 s run without an exit condition gives any late events time to arrive, so the
        // exact two-event list shows that nothing follows the error.
        Engine.RunUntil(() => false, 2);

        Assert.Equal(new[] { XEvent.Started, XEvent.Error }, events.ToArray());
        Assert.Equal(SevenZExtractor.EErrorType.BadInfo, extractor.ErrorType);
        Assert.True(File.Exists(Path.Combine(target, "kept.txt")));
    }

    // MARK: - FilePatcher

    [Theory]
    [InlineData(0, "", PState.Success, PError.Default)]
    [InlineData(2, "", PState.Error, PError.PatchNotExists)]
    [InlineData(12, "check oldPath data error!", PState.Error, PError.OldNotExists)]
    [InlineData(12, "oldPath file can't open", PState.Error, PError.OldNotExists)]
    [InlineData(12, "other", PState.Error, PError.Unknown)]
    [InlineData(110, "", PState.Error, PError.Checksum)]
    [InlineData(111, "", PState.Error, PError.DiskWrite)]
    [InlineData(1, "", PState.Error, PError.Unknown)]
    public void Patching_MapsTheToolsExitCodeAndText(int code, string text, PState state, PError error)
    {
        string tool = Path.Combine(dir, "tool");
        // The script prints TOOL_TEXT to stderr, writes "patched" to its third argument only when
        // TOOL_CODE is 0, and exits with TOOL_CODE. A successful patch must therefore leave the
        // tool's output in the old file's place.
        File.WriteAllText(tool, "#!/bin/sh\nprintf '%s\\n' \"$TOOL_TEXT\" >&2\n[ \"$TOOL_CODE\" = 0 ] && echo patched > \"$3\"\nexit \"$TOOL_CODE\"\n");
        Install.Run("chmod", "+x \"" + tool + "\"");
        PatcherHelperManager.Init(tool);
        string old = Path.Combine(dir, "file.dat"), diff = Path.Combine(dir, "patch", "file.dat.diff");
        Directory.CreateDirectory(Path.GetDirectoryName(diff));
        File.WriteAllText(old, "old\n");
        File.WriteAllText(diff, "diff\n");
        // The tool process inherits this process's environment, which is how each row passes its
        // exit code and text to the script.
        Environment.SetEnvironmentVariable("TOOL_CODE", code.ToString());
        Environment.SetEnvironmentVariable("TOOL_TEXT", text);
        var patcher = new FilePatcher(old, diff, Path.Combine(dir, "patch"), "file.dat");

        patcher.DoPatching();

        Assert.Equal(state, patcher.State);
        Assert.Equal(error, patcher.ErrorType);
        // On success the old file reads "patched" and the diff is deleted. On any error the old
        // file is unchanged and the diff is kept.
        Assert.Equal(code == 0 ? "patched" : "old", File.ReadAllText(old).Trim());
        Assert.Equal(code != 0, File.Exists(diff));
    }

    [Fact]
    public void Patching_WithoutThePatchTool_EndsInErrorAndFinishes()
    {
        // No file exists at this path, so starting the tool fails before any exit code is
        // produced.
        PatcherHelperManager.Init(Path.Combine(dir, "no-tool"));
        string old = Path.Combine(dir, "file.dat"), diff = Path.Combine(dir, "patch", "file.dat.diff");
        Directory.CreateDirectory(Path.GetDirectoryName(diff));
        File.WriteAllText(old, "old\n");
        File.WriteAllText(diff, "diff\n");
        var patcher = new FilePatcher(old, diff, Path.Combine(dir, "patch"), "file.dat");
        int finished = 0;
        patcher.OnFinish += p => finished++;

        patcher.DoPatching();

        Assert.Equal(PState.Error, patcher.State);
        Assert.Equal(PError.Unknown, patcher.ErrorType);
        // OnFinish fires exactly once, even though the tool never ran.
        Assert.Equal(1, finished);
        Assert.Equal("old", File.ReadAllText(old).Trim());
    }
}
