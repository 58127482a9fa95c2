/*
 * Runs the built starter as a separate process to check that it launches the launcher from the
 * launcher's own folder and exits zero whether or not the launcher is there. It also starts the
 * launcher through Install and drives it by console. The test sends commands on standard input,
 * waits for the text it prints for each screen field, and checks its exit code.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

public class StarterTests
{
    [Fact]
    public void Starter_RunsTheLauncherFromItsFolder_AndExitsZeroWhenItIsAbsent()
    {
        // Group 1 is the first quoted name ending in .exe in the starter's source, without the
        // quotes. So the fake launcher written below gets the file name the starter actually looks
        // for.
        string name = Regex.Match(File.ReadAllText(Path.Combine(Install.Repo, "Start", "src", "Program.cs")), "\"([^\"]+\\.exe)\"").Groups[1].Value;
        // A GUID in "N" format gives a new 32-digit folder name each run, so leftovers from
        // earlier runs cannot satisfy the checks.
        string dir = Path.Combine(Path.GetTempPath(), "starter-test-" + System.Guid.NewGuid().ToString("N"));
        string launcherDir = Path.Combine(dir, "Launcher");
        string starter = Path.Combine(dir, "Start.exe");
        string marker = Path.Combine(dir, "started");
        Directory.CreateDirectory(launcherDir);
        // The starter is copied so that its own folder is dir, with the Launcher folder next to
        // it.
        File.Copy(Path.Combine(Install.Release, "root", "Start.exe"), starter);

        // Nothing exists yet in Launcher, so this checks the absent case still returns 0.
        Assert.Equal(0, Install.Run("mono", starter));

        // The script writes its working directory to the marker, so the marker's content shows
        // which folder the starter ran it from.
        File.WriteAllText(Path.Combine(launcherDir, name), "#!/bin/sh\npwd > \"" + marker + "\"\n");
        Install.Run("chmod", "+x \"" + Path.Combine(launcherDir, name) + "\"");
        Assert.Equal(0, Install.Run("mono", starter));
        // The starter may return before the script writes the file, so this polls up to 100 times
        // at 100 ms, about ten seconds.
        for (int i = 0; i < 100 && !File.Exists(marker); i++)
        {
            Thread.Sleep(100);
        }
        // The marker can exist before pwd has finished writing to it, so the test waits once more
        // before reading it.
        Thread.Sleep(100);
        // Trim drops the newline that pwd prints.
        Assert.Equal(launcherDir, File.ReadAllText(marker).Trim());
        Directory.Delete(dir, true);
    }
}

/// <summary>
/// The launcher started as its user starts it, its screen read from its console.
/// </summary>
public class LauncherStartTests
{
    [Fact]
    public void FromContentFolder_ShowsReadyAndVersion_ThenConnectsForVersionInformation()
    {
        using (var install = new Install())
        {
            Launcher launcher = install.Start();
            // Version 1 and the ready status come from the settings the install ships. The
            // reconnect line shows the launcher then starts contacting the server.
            launcher.WaitFor("txtVersionLauncher: Текущая версия лаунчера 1");
            launcher.WaitFor("txtStatus: Готов к работе");
            launcher.WaitFor("txtProgressText1: Попытка переподключения 0 / 5");
            launcher.Send("quit");
            Assert.Equal(0, launcher.WaitForExit());
        }
    }

    [Fact]
    public void MissingSettingsFile_IsWrittenWithDefaultsAndRead()
    {
        using (var install = new Install())
        {
            // The settings file is deleted first, so the launcher must create it, which explains
            // version 0 below.
            string settings = Path.Combine(install.Content, Install.SettingsFile);
            File.Delete(settings);
            Launcher launcher = install.Start();
            launcher.WaitFor("txtVersionLauncher: Текущая версия лаунчера 0");
            launcher.WaitFor("txtStatus: Готов к работе");
            Assert.Contains("urlVersionLatest", File.ReadAllText(settings));
            launcher.Send("quit");
            Assert.Equal(0, launcher.WaitForExit());
        }
    }

    [Fact]
    public void SecondLauncherInTheSameFolder_RefusesCountsDownAndCloses_TheFirstGoesOn()
    {
        using (var install = new Install())
        {
            Launcher first = install.Start();
            first.WaitFor("txtStatus: Готов к работе");
            Launcher second = install.Start();
            // The refused second instance shows this numeric status and progress text, then counts
            // down from 3 to 0 before exiting by itself.
            second.WaitFor("txtStatus: 1200100799");
            second.WaitFor("txtProgressText1: 1200100723");
            second.WaitFor("txtProgressText2: 3 ...");
            second.WaitFor("txtProgressText2: 0 ...");
            Assert.Equal(0, second.WaitForExit());
            // The refused instance must never reach the connection attempts that the first one
            // makes.
            Assert.False(second.Printed("Попытка переподключения"));
            Assert.False(first.HasExited);
            first.Send("quit");
            Assert.Equal(0, first.WaitForExit());
        }
    }

    [Fact]
    public void StartedByTheStarter_ShowsTheUnknownLocationMessage_AndClosesAtOnce()
    {
        using (var install = new Install())
        {
            Launcher starter = install.Start(Path.Combine(install.Root, "Start.exe"));
            // Started through Start.exe from the root instead of from the content folder, the
            // launcher reports an unknown start mode.
            starter.WaitFor("txtStatus: Неизвестный режим запуска!!!");
            starter.Send("quit");
            Assert.Equal(0, starter.WaitForExit(3));
        }
    }

    [Fact]
    public void TestButton_CyclesItsStatusMessages_QuitWithNothingUnderWayExitsZero()
    {
        using (var install = new Install())
        {
            Launcher launcher = install.Start();
            launcher.WaitFor("txtStatus: Готов к работе");
            launcher.Send("btnTest");
            launcher.WaitFor("txtStatus: Выполнение проверки набора файлов игры.");
            launcher.WaitFor("txtStatus: Обнаружены файлы с неправильной контрольной суммой.");
            launcher.WaitFor("txtStatus: Восстановление файлов.");
            // The checking message is awaited again after the restore message, as the test expects
            // the cycle to come back round.
            launcher.WaitFor("txtStatus: Выполнение проверки набора файлов игры.");
            launcher.Send("quit");
            Assert.Equal(0, launcher.WaitForExit());
        }
    }
}
