/*
 * End-to-end tests of patching and repair through the launcher executable. Each test installs game
 * version 1 or 2, then either leaves it, swaps the launcher's tool file for a shell script,
 * appends to a game file or starts the game first, and follows the launcher's status lines through
 * download, patching, checking, repair and launch. ReplaceLauncherFile also updates the checksum
 * list, so the launcher's check of its own files still passes after the swap.
 */
using System.IO;
using Xunit;

/// <summary>
/// Patching and repairing the game, run from the real launcher against the update server stand-in.
/// </summary>
public class PatchTests
{
    [Fact]
    public void OlderGame_DownloadsItsPatch_PatchesEachFileInPlace_ThenChecksAndLaunches()
    {
        using (var install = new Install())
        {
            install.InstallGame(1);
            install.StartServer();
            Launcher launcher = install.Start();
            // The chain fixes the order: version 1 is shown, the patch is downloaded and applied,
            // version 2 is shown, then the check and the launch follow.
            launcher.WaitFor("txtVersionGame: Текущая версия игры 1");
            launcher.WaitFor("txtStatus: Загрузка файлов обновления...");
            launcher.WaitFor("txtStatus: 1200102275");
            // Progress must go from zero applied to all applied, as counted by the launcher.
            launcher.WaitFor("txtProgressText2: Применение: 0 из 5");
            launcher.WaitFor("txtProgressText2: Применение: 5 из 5");
            launcher.WaitFor("txtStatus: Все файлы успешно обновлены.");
            launcher.WaitFor("txtVersionGame: Текущая версия игры 2");
            launcher.WaitFor("txtStatus: Все файлы в норме, запускаю игру.");
            launcher.WaitFor("game started");
            Assert.Equal(0, launcher.WaitForExit());
            // After patching, the settings file and one data file must hold exactly version 2's
            // text.
            foreach (string name in new[] { Install.SettingsFile, Path.Combine("data", "level1.dat") })
            {
                Assert.Equal(File.ReadAllText(Path.Combine(Install.Release, "games", "2", name)), File.ReadAllText(Path.Combine(install.Game, name)));
            }
        }
    }

    [Theory]
    [InlineData(110, "txtStatus: Ошибка контрольной суммы при записи нового файла. Будет осуществлен запуск починки.", "txtStatus: Загрузка восстановителя...")]
    [InlineData(111, "txtStatus: Ошибка при записи нового файла. Пожалуйста закройте все лишние программы, чтобы завершить процесс обновления файла.", null)]
    public void FailingPatchTool_ReachesMainsMessageForItsErrorKind(int exitCode, string message, string then)
    {
        using (var install = new Install())
        {
            install.InstallGame(1);
            // The script writes to standard error and exits with the given code; 110 and 111 lead
            // to different messages, and only 110 goes on to the repair step.
            install.ReplaceLauncherFile(Install.ToolFile, "#!/bin/sh\necho failed >&2\nexit " + exitCode + "\n");
            install.StartServer();
            Launcher launcher = install.Start();
            launcher.WaitFor("txtStatus: 1200102275");
            launcher.WaitFor("txtProgressText2: Статус: ошибка применения патча к файлу игры.");
            launcher.WaitFor(message);
            if (then != null)
            {
                launcher.WaitFor(then);
            }
            // Version 1's settings file is left as it was, so a failing tool does not leave it
            // partly changed.
            Assert.Equal(File.ReadAllText(Path.Combine(Install.Release, "games", "1", Install.SettingsFile)), File.ReadAllText(Path.Combine(install.Game, Install.SettingsFile)));
        }
    }

    [Fact]
    public void ChangedGameFile_IsRepairedFromTheKit_ASecondFailureOffersTheReinstall()
    {
        using (var install = new Install())
        {
            install.InstallGame(2);
            // Appending text changes the file's checksum, so the check of the installed game
            // fails.
            File.AppendAllText(Path.Combine(install.Game, "data", "level2.dat"), "changed");
            install.StartServer();
            Launcher launcher = install.Start();
            launcher.WaitFor("txtStatus: Выполнение проверки набора файлов игры.");
            launcher.WaitFor("txtStatus: Загрузка восстановителя...");
            launcher.WaitFor("txtStatus: 1200101707");
            launcher.WaitFor("txtStatus: 1200102178");
            // After the repair the check runs a second time; its failure leads to the same message
            // that offers a reinstall.
            launcher.WaitFor("txtStatus: Выполнение проверки набора файлов игры.");
            launcher.WaitFor("txtStatus: Невозможно загрузить список последних версий игры.");
            // No folder of that name may remain in the install root after the failed repair.
            Assert.False(Directory.Exists(Path.Combine(install.Root, "1200106215")));
            Assert.False(launcher.Printed("game started"));
            launcher.Send("quit");
            Assert.Equal(0, launcher.WaitForExit());
        }
    }

    [Fact]
    public void WithTheGameRunning_ThePatchWaitsUntilItHasEnded_ThenGoesOn()
    {
        using (var install = new Install())
        {
            install.InstallGame(1);
            // The game executable is started directly, with its own folder as the working
            // directory, before the server and the launcher.
            Launcher game = install.Start(Path.Combine(install.Game, Install.GameExe));
            game.WaitFor("game started");
            install.StartServer();
            Launcher launcher = install.Start();
            launcher.WaitFor("txtStatus: 1200107483");
            launcher.WaitFor("txtProgressText1: 1200107363");
            // While the game runs, the launcher shows its waiting lines and has not started the
            // patch download.
            Assert.False(launcher.Printed("txtStatus: Загрузка файлов обновления..."));
            // This relies on the game program exiting on its own within the timeout; the launcher
            // then goes on with the patch.
            Assert.Equal(0, game.WaitForExit());
            launcher.WaitFor("txtStatus: Загрузка файлов обновления...");
            launcher.WaitFor("txtStatus: Все файлы успешно обновлены.");
            launcher.WaitFor("game started");
            Assert.Equal(0, launcher.WaitForExit());
        }
    }
}
