/*
 * End-to-end tests that copy the release into a fresh temporary install, start the update server
 * script, run the launcher executable and follow its console lines in order. Each test first
 * arranges files (an archived copy, an edited version file, an installed game, a deleted settings
 * file), then starts the server and the launcher, then waits for status lines and sends button
 * names on standard input. Leaving each using block disposes the Install, which kills the
 * processes it started and deletes its folder.
 */
using System.IO;
using System.Threading;
using Xunit;

/// <summary>
/// Installing, checking and launching the game, run from the real launcher against the update server stand-in.
/// </summary>
public class GameTests
{
    [Fact]
    public void FreshInstall_DownloadsChecksStoresExtractsChecksAndLaunchesTheGame()
    {
        using (var install = new Install())
        {
            install.StartServer();
            Launcher launcher = install.Start();
            // WaitFor resumes after the line the previous wait matched, so this chain also checks
            // that the lines come in this order; a line printed earlier than expected is skipped
            // and the test then times out.
            launcher.WaitFor("txtStatus: Загрузка полной копии игры...");
            launcher.WaitFor("txtStatus: 1200101221");
            launcher.WaitFor("txtStatus: 1200107172");
            launcher.WaitFor("txtVersionGame: Текущая версия игры 2");
            launcher.WaitFor("txtStatus: Все файлы в норме, запускаю игру.");
            // The expected line holds the full path of install.Game, so it ties the launch to this
            // install's own game folder.
            launcher.WaitFor("game started in " + install.Game + ": 1200110463");
            Assert.Equal(0, launcher.WaitForExit());
            // The downloaded archive stays in the archives folder after extraction; the next test
            // places the same archive there by hand.
            Assert.True(File.Exists(Path.Combine(install.Root, Install.ArchivesFolder, Install.GameArchive)));
            Assert.True(File.Exists(Path.Combine(install.Game, "data", "level3.dat")));
        }
    }

    [Fact]
    public void ArchivedCopyOfTheRightSize_IsExtractedWithoutADownload()
    {
        using (var install = new Install())
        {
            // The server's archive becomes the archived copy, and deleting it from the server
            // means any download would fail, so reaching the launch shows the local copy was used.
            Install.Copy(Path.Combine(install.Server, "game.7z"), Path.Combine(install.Root, Install.ArchivesFolder, Install.GameArchive));
            File.Delete(Path.Combine(install.Server, "game.7z"));
            install.StartServer();
            Launcher launcher = install.Start();
            launcher.WaitFor("txtStatus: 1200107172");
            launcher.WaitFor("game started");
            Assert.Equal(0, launcher.WaitForExit());
            // Printed searches every line received so far, regardless of where the last WaitFor
            // stopped.
            Assert.False(launcher.Printed("Загрузка полной копии игры"));
        }
    }

    [Fact]
    public void DownloadOfTheWrongSize_IsDeletedAndStopsWithItsMessage()
    {
        using (var install = new Install())
        {
            long size = new FileInfo(Path.Combine(install.Server, "game.7z")).Length;
            // Declaring the full archive one byte larger than the file the server sends makes the
            // size check fail, e.g. a 1000-byte archive declared as 1001; Edit fails the test if
            // the old size text is not found.
            Install.Edit(Path.Combine(install.Server, "version"), "\"filesizeGameFull\": " + size, "\"filesizeGameFull\": " + (size + 1));
            install.StartServer();
            Launcher launcher = install.Start();
            launcher.WaitFor("txtStatus: Загруженный файл не соответствует своему описанию. Пожалуйста попробуйте заново закачать файл.");
            Assert.False(launcher.Printed("txtStatus: 1200107172"));
            launcher.Send("quit");
            Assert.Equal(0, launcher.WaitForExit());
            // The message is shown before the file is deleted; quitting in this state deletes nothing.
            Assert.Empty(Directory.GetFiles(Path.Combine(install.Content, FileDownloaderManager.tempFolderName)));
            // Nothing reaches the archives folder either, so a mismatched download is never kept
            // as the archived copy.
            Assert.False(File.Exists(Path.Combine(install.Root, Install.ArchivesFolder, Install.GameArchive)));
        }
    }

    [Fact]
    public void GameUpToDateAndIntact_GoesStraightToTheCheckAndTheLaunch()
    {
        using (var install = new Install())
        {
            install.InstallGame(2);
            install.StartServer();
            Launcher launcher = install.Start();
            launcher.WaitFor("txtVersionGame: Текущая версия игры 2");
            launcher.WaitFor("txtProgressText2: Проверка файла №5 | Всего файлов: 5");
            launcher.WaitFor("txtStatus: Все файлы в норме, запускаю игру.");
            launcher.WaitFor("game started in " + install.Game + ": 1200110463");
            Assert.Equal(0, launcher.WaitForExit());
            // The status line that follows Yes in the reinstall test below must not appear when
            // the installed game is intact.
            Assert.False(launcher.Printed("txtStatus: 1200110510"));
        }
    }

    [Fact]
    public void GameWithoutReadableSettings_OffersAReinstall_NoHidesTheWindow_YesReinstalls()
    {
        using (var install = new Install())
        {
            install.InstallGame(2);
            // Without its settings file the installed game gives the launcher no readable version,
            // which leads to the message below.
            File.Delete(Path.Combine(install.Game, Install.SettingsFile));
            install.StartServer();
            Launcher launcher = install.Start();
            launcher.WaitFor("txtStatus: Невозможно загрузить список последних версий игры.");
            launcher.Send("btnReinstall");
            // btnNo closes the reinstall dialog, so the btnYes sent next finds no button and the
            // launcher reports that on standard error.
            launcher.Send("btnNo");
            launcher.Send("btnYes");
            // Standard error has no WaitFor, so this polls up to 50 times every 100 ms, about five
            // seconds, until the report arrives.
            for (int i = 0; i < 50 && !launcher.Errors.Contains("No button to click: btnYes"); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Contains("No button to click: btnYes", launcher.Errors);
            Assert.False(launcher.Printed("txtStatus: 1200110510"));
            launcher.Send("btnReinstall");
            launcher.Send("btnYes");
            // Only the second btnReinstall followed by btnYes starts the reinstall, which then
            // goes through the full download as a fresh install does.
            launcher.WaitFor("txtStatus: 1200110510");
            launcher.WaitFor("txtStatus: Загрузка полной копии игры...");
            launcher.WaitFor("game started");
            Assert.Equal(0, launcher.WaitForExit());
        }
    }
}
