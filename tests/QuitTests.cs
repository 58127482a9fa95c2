/*
 * End-to-end tests that send quit on the launcher's standard input while a download, an
 * extraction, an integrity check or a patch is in progress. Each test first makes its step last
 * long enough to be interrupted: a rate-limited server, an archive slow to unpack, a one-gigabyte
 * listed file, or a tool script that sleeps before each run. It then requires the matching cancel
 * line, exit code 0, and the absence of the lines later steps would print.
 */
using System;
using System.IO;
using Xunit;

/// <summary>
/// Closing the launcher's window (quit on its console) in the middle of a step, run from the real launcher.
/// </summary>
public class QuitTests
{
    [Fact]
    public void DuringADownload_TheDownloadStops_AndTheLauncherClosesWithZero()
    {
        using (var install = new Install())
        {
            // Raising the latest launcher version in the version file makes the launcher start a
            // download, which the rate passed below keeps running.
            Install.Edit(Path.Combine(install.Server, "version"), "\"versionLauncherLatest\": 1", "\"versionLauncherLatest\": 2");
            install.StartServer(1000000);
            Launcher launcher = install.Start();
            launcher.WaitFor("txtProgressText1: Прогресс закачки");
            launcher.Send("quit");
            launcher.WaitFor("txtProgressText1: Отмена скачивания и выход.");
            Assert.Equal(0, launcher.WaitForExit());
            // The processing line never appears, so the quit ended the download before its file
            // was handled.
            Assert.False(launcher.Printed("txtStatus: Идет процесс обработки файла."));
        }
    }

    [Fact]
    public void DuringAnExtraction_ItStops_TheArchiveAndTheFolderAreRemoved_AndTheLauncherCloses()
    {
        using (var install = new Install())
        {
            // A game archive that takes seconds to extract, kept as the archived copy.
            string game = Path.Combine(install.Dir, "slowgame");
            Install.Copy(Path.Combine(Install.Release, "games", "2"), game);
            // 8 << 20 is 8 MiB of random bytes; the fixed seed 1 makes the data the same on each
            // run, and random data cannot be compressed, so PPMd has to work through all of it
            // when extracting.
            var data = new byte[8 << 20];
            new Random(1).NextBytes(data);
            File.WriteAllBytes(Path.Combine(game, "data", "big.dat"), data);
            string archive = Path.Combine(install.Root, Install.ArchivesFolder, Install.GameArchive);
            Directory.CreateDirectory(Path.GetDirectoryName(archive));
            // The "/." source adds the folder's contents rather than the folder; 7z writes the
            // archive with a .7z extension, so it is then moved to the name the launcher looks
            // for.
            Assert.Equal(0, Install.Run("7z", string.Format("a -bd -m0=PPMd \"{0}.7z\" \"{1}/.\"", archive, game)));
            File.Move(archive + ".7z", archive);
            // Setting filesizeGameFull to this archive's size makes it pass the size check as the
            // archived copy, so it is extracted without a download.
            Install.Edit(Path.Combine(install.Server, "version"), "\"filesizeGameFull\": " + new FileInfo(Path.Combine(install.Server, "game.7z")).Length, "\"filesizeGameFull\": " + new FileInfo(archive).Length);
            install.StartServer();
            Launcher launcher = install.Start();
            launcher.WaitFor("txtStatus: Начало процесса разархивации..");
            launcher.Send("quit");
            launcher.WaitFor("txtProgressText1: Отмена разархивации.");
            Assert.Equal(0, launcher.WaitForExit());
            // After the cancel both the archive and the partly extracted game folder must be gone.
            Assert.False(File.Exists(archive));
            Assert.False(Directory.Exists(install.Game));
        }
    }

    [Theory]
    [InlineData(true, "txtStatus: Выполнение проверки набора файлов игры.", "txtProgressText1: 1200100324")]
    [InlineData(false, "txtStatus: 1200100922", "txtProgressText1: 1200100316")]
    public void DuringAnIntegrityCheck_TheCheckEnds_AndTheLauncherCloses(bool game, string checking, string stopping)
    {
        using (var install = new Install())
        {
            // A large listed file keeps the check busy long enough to close the window during it.
            install.InstallGame(2);
            // With game true the big file goes into the game folder; with false, into the
            // launcher's own content folder.
            string folder = game ? install.Game : install.Content;
            using (var big = File.Create(Path.Combine(folder, "big.dat")))
            {
                // SetLength makes a 1 GiB file (1L << 30 bytes) without writing any data.
                big.SetLength(1L << 30);
            }
            // The entry follows the list's hash-then-name form with 64 zeros as the hash; listing
            // the file makes the check read all of it.
            File.AppendAllText(Path.Combine(folder, Install.ListFile), new string('0', 64) + "  big.dat\n");
            install.StartServer();
            Launcher launcher = install.Start();
            launcher.WaitFor(checking);
            launcher.Send("quit");
            launcher.WaitFor(stopping);
            Assert.Equal(0, launcher.WaitForExit());
            Assert.False(launcher.Printed("game started"));
        }
    }

    [Fact]
    public void WhilePatching_ThePatchStops_AndTheLauncherCloses()
    {
        using (var install = new Install())
        {
            install.InstallGame(1);
            // The script sleeps one second and then runs the real tool with the same arguments, so
            // each file's patch still succeeds but takes longer.
            install.ReplaceLauncherFile(Install.ToolFile, "#!/bin/sh\nsleep 1\nexec \"" + Path.Combine(Install.Repo, "stubs", "hpatchz") + "\" \"$@\"\n");
            install.StartServer();
            Launcher launcher = install.Start();
            launcher.WaitFor("txtProgressText2: Применение: 0 из 5");
            launcher.Send("quit");
            launcher.WaitFor("txtProgressText1: Отмена применения патча.");
            Assert.Equal(0, launcher.WaitForExit());
            // Neither the success line nor the launch appears after the patch was stopped.
            Assert.False(launcher.Printed("txtStatus: Все файлы успешно обновлены."));
            Assert.False(launcher.Printed("game started"));
        }
    }
}
