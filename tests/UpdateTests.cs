/*
 * Checks how the launcher updates itself to a newer version published by a local update server. In
 * each test the install starts with launcher version 1 while the server's version file advertises
 * 2, and the server and the launcher are then started. Tests cover a full update, and a checksum
 * mismatch that halts the update before extraction. They also cover a write limit that makes the
 * download fail, and a server stopped mid-download and restarted. Pause and resume are tested too.
 * Each test follows the launcher by the status texts it prints in order.
 */
using System.IO;
using Xunit;

/// <summary>
/// The launcher updating itself, run from the real launcher against the update server stand-in.
/// </summary>
public class UpdateTests
{
    /// <summary>
    /// The caller owns the returned Install and disposes it with using. Raising
    /// versionLauncherLatest from 1 to 2 is what makes the installed version 1 launcher see an
    /// update.
    /// </summary>
    private static Install NewerLauncherOnTheServer()
    {
        var install = new Install();
        Install.Edit(Path.Combine(install.Server, "version"), "\"versionLauncherLatest\": 1", "\"versionLauncherLatest\": 2");
        install.InstallGame(2);
        return install;
    }

    [Fact]
    public void OlderLauncher_DownloadsChecksExtractsAndRestartsAsTheNewVersion()
    {
        using (Install install = NewerLauncherOnTheServer())
        {
            install.StartServer();
            Launcher launcher = install.Start();
            launcher.WaitFor("txtStatus: Загрузка обновления лаунчера...");
            launcher.WaitFor("txtStatus: 1200107051");
            launcher.WaitFor("txtStatus: 1200107718");
            // The updated launcher, under its own title, waits for the old one to close, then starts the new copy.
            launcher.WaitFor("txtVersionLauncher: Текущая версия лаунчера 2");
            launcher.WaitFor("txtProgressText1: 1200107348");
            launcher.WaitFor("txtStatus: 1200100627");
            launcher.WaitFor("txtStatus: 1200110365");
            launcher.WaitFor("txtVersionLauncher: Текущая версия лаунчера 2");
            launcher.WaitFor("txtStatus: 1200101351");
            launcher.WaitFor("txtStatus: 1200106024");
            launcher.WaitFor("game started");
            // This numeric status is the one the refused second instance shows in
            // LauncherStartTests, so the restarted copy must never have been refused as a
            // duplicate.
            Assert.False(launcher.Printed("txtStatus: 1200100799"));
            // After the restart, the settings file records version 2, and the update folder and
            // the named leftover file are gone.
            Assert.Contains("\"version\": 2", File.ReadAllText(Path.Combine(install.Content, Install.SettingsFile)));
            Assert.False(Directory.Exists(Path.Combine(install.Root, Install.UpdateFolder)));
            Assert.False(File.Exists(Path.Combine(install.Root, "1200108805")));
        }
    }

    [Fact]
    public void WrongChecksum_StopsWithTheErrorMessage_NothingIsExtracted()
    {
        using (Install install = NewerLauncherOnTheServer())
        {
            string version = File.ReadAllText(Path.Combine(install.Server, "version"));
            string checksum = Install.Sha256(Path.Combine(install.Server, "launcher.7z"));
            // The real archive checksum in the version file becomes 64 zeros, the length of a
            // SHA-256 hex digest, so only the digest comparison can fail.
            Install.Edit(Path.Combine(install.Server, "version"), checksum, new string('0', 64));
            install.StartServer();
            Launcher launcher = install.Start();
            launcher.WaitFor("txtStatus: Ошибка: проверьте свое интернет соединение и перезапустите программу.");
            // The status that follows a good check in the full update never appears, and no update
            // folder is created.
            Assert.False(launcher.Printed("txtStatus: 1200107051"));
            Assert.False(Directory.Exists(Path.Combine(install.Root, Install.UpdateFolder)));
            launcher.Send("quit");
            Assert.Equal(0, launcher.WaitForExit());
            Assert.False(File.Exists(Path.Combine(install.Root, "1200108805")));
        }
    }

    [Fact]
    public void DiskFullDuringTheDownload_ShowsTheError_AndTheLauncherCloses()
    {
        using (Install install = NewerLauncherOnTheServer())
        {
            // No file may grow past 512 KiB (sh counts 512-byte blocks), as on a disk that fills up during the 7 MB download.
            string limited = Path.Combine(install.Content, "limited");
            // trap '' XFSZ ignores the signal sent when the size limit is hit, so the write fails
            // with an error the launcher can handle instead of killing it. exec keeps the launcher
            // in the same process. The ./ path resolves against the working directory.
            File.WriteAllText(limited, "#!/bin/sh\ntrap '' XFSZ\nulimit -f 1024\nexec ./" + Install.LauncherExe + "\n");
            Install.Run("chmod", "+x \"" + limited + "\"");
            install.StartServer();
            Launcher launcher = install.Start(limited);
            launcher.WaitFor("txtProgressText1: Произошло непредвиденное событие.");
            launcher.WaitFor("txtStatus: Попробуйте проверить наличие интернет соединения, и попробывать продолжить загрузку.");
            launcher.Send("quit");
            Assert.Equal(0, launcher.WaitForExit());
        }
    }

    [Fact]
    public void ServerStoppedMidDownload_ReconnectsWhenItIsBack_AndTheUpdateCompletes()
    {
        using (Install install = NewerLauncherOnTheServer())
        {
            install.StartServer(400000);
            Launcher launcher = install.Start();
            launcher.WaitFor("txtProgressText1: Прогресс закачки");
            install.StopServer();
            // Stopping the server mid-download must produce the retry notice, not the fatal
            // connection error checked at the end.
            launcher.WaitFor("txtProgressText1: Ошибка подключения, повторная попытка подключиться через 5(с)");
            install.StartServer();
            // Once the server is back, the same statuses as in the full update must follow.
            launcher.WaitFor("txtStatus: 1200107051", 60);
            launcher.WaitFor("txtStatus: 1200110365");
            launcher.WaitFor("txtVersionLauncher: Текущая версия лаунчера 2");
            Assert.False(launcher.Printed("txtStatus: Ошибка: проверьте свое интернет соединение"));
        }
    }

    [Fact]
    public void PauseAndResume_ContinuesFromTheBytesOnDisk_AndTheChecksumStillMatches()
    {
        using (Install install = NewerLauncherOnTheServer())
        {
            install.StartServer(1000000);
            Launcher launcher = install.Start();
            launcher.WaitFor("txtStatus: Загрузка обновления лаунчера...");
            launcher.WaitFor("txtProgressText1: Прогресс закачки");
            launcher.Send("btnPause");
            launcher.WaitFor("txtProgressText1: Процесс загрузки приостановлен.");
            // Exactly one partial file must sit in the temp folder. Its size must fall strictly
            // between empty and the full archive, which proves the pause stopped partway.
            string[] temp = Directory.GetFiles(Path.Combine(install.Content, FileDownloaderManager.tempFolderName));
            long paused = new FileInfo(Assert.Single(temp)).Length;
            Assert.InRange(paused, 1, new FileInfo(Path.Combine(install.Server, "launcher.7z")).Length - 1);
            launcher.Send("btnPlay");
            // Play restarts the connection count at 0 of 5. Reaching the post-check status without
            // the connection error shows that the resumed file still passes the checksum, since a
            // mismatch prints that error.
            launcher.WaitFor("txtProgressText1: Попытка переподключения 0 / 5");
            launcher.WaitFor("txtStatus: 1200107051", 60);
            Assert.False(launcher.Printed("txtStatus: Ошибка: проверьте свое интернет соединение"));
        }
    }
}
