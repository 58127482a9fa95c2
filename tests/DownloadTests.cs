using System.IO;
using Xunit;

/// <summary>
/// Version information, the launcher's integrity check and download errors, run from the real launcher against the
/// update server stand-in.
/// </summary>
public class DownloadTests
{
    [Fact]
    public void GoodDocument_IntactLauncherOfTheLatestVersion_GoesOnToTheGameCheck()
    {
        using (var install = new Install())
        {
            install.StartServer();
            Launcher launcher = install.Start();
            // The waits must match in this order; the progress line shows that all three of the
            // launcher's files were checked before the later statuses appear.
            launcher.WaitFor("txtStatus: 1200100922");
            launcher.WaitFor("txtProgressText2: Проверка файла №3 | Всего файлов: 3");
            launcher.WaitFor("txtStatus: 1200101351");
            launcher.WaitFor("txtStatus: 1200106024");
            // An intact launcher of the latest version must never reach the update download.
            Assert.False(launcher.Printed("Загрузка обновления лаунчера"));
            launcher.Send("quit");
            Assert.Equal(0, launcher.WaitForExit());
        }
    }

    [Theory]
    [InlineData("versionLauncherLatest", "Пришёл ответ от сервера, но мы не нашли там версию игры.")]
    [InlineData("urlLauncherFull", "Пришёл ответ от сервера, но мы не нашли там адреса для скачивания.")]
    [InlineData("checksumLauncherFull", "Пришёл ответ от сервера, но мы не нашли там данных для проверки файлов.")]
    [InlineData("urlGameFull", "Пришёл ответ от сервера, но мы не нашли там данных для доступа к игровым файлам.")]
    [InlineData("urlPatchConfig", "Пришёл ответ от сервера, но мы не нашли там данных для проверки версий.")]
    public void DocumentMissingAField_StopsWithItsMessage(string field, string message)
    {
        using (var install = new Install())
        {
            // Renaming the key from "field" to "nofield" leaves the value in place but removes the
            // field the launcher looks for.
            Install.Edit(Path.Combine(install.Server, "version"), "\"" + field + "\"", "\"no" + field + "\"");
            install.StartServer();
            Launcher launcher = install.Start();
            launcher.WaitFor("txtStatus: " + message);
            // The check that follows a good document is never reached.
            Assert.False(launcher.Printed("txtStatus: 1200100922"));
            // An error with nothing under way: the window closes at once.
            launcher.Send("quit");
            Assert.Equal(0, launcher.WaitForExit(3));
        }
    }

    [Fact]
    public void DocumentThatIsNotJson_StopsWithTheMissingVersionMessage()
    {
        using (var install = new Install())
        {
            // A body that is not JSON at all gives the same message as a document without the
            // version field.
            File.WriteAllText(Path.Combine(install.Server, "version"), "<html>moved</html>");
            install.StartServer();
            Launcher launcher = install.Start();
            launcher.WaitFor("txtStatus: Пришёл ответ от сервера, но мы не нашли там версию игры.");
            launcher.Send("quit");
            Assert.Equal(0, launcher.WaitForExit(3));
        }
    }

    [Theory]
    [InlineData(Install.ToolFile, false)]
    [InlineData(Install.ToolFile, true)]
    [InlineData(Install.ListFile, true)]
    public void ChangedOrMissingLauncherFileOrList_FailsTheCheck_AndTheUpdateDownloadStarts(string name, bool missing)
    {
        using (var install = new Install())
        {
            string file = Path.Combine(install.Content, name);
            // The three rows cover the launcher file changed by one appended character, the same
            // file deleted, and the list file deleted.
            if (missing)
            {
                File.Delete(file);
            }
            else
            {
                File.AppendAllText(file, "#");
            }
            install.StartServer(500000);
            Launcher launcher = install.Start();
            launcher.WaitFor("txtStatus: 1200100922");
            launcher.WaitFor("txtStatus: Загрузка обновления лаунчера...");
            // A failed integrity check goes straight to the update download and skips the status
            // that follows a successful check.
            Assert.False(launcher.Printed("txtStatus: 1200101351"));
            launcher.Send("quit");
            Assert.Equal(0, launcher.WaitForExit());
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void VersionDownloadFailing_RetriesThenShowsTheErrorTextAndStatus(bool notFound)
    {
        using (var install = new Install())
        {
            // Without notFound the server is never started, so every connection fails; with it the
            // server runs but has no version file. Both cases must show the same retry texts and
            // the same final text.
            if (notFound)
            {
                File.Delete(Path.Combine(install.Server, "version"));
                install.StartServer();
            }
            Launcher launcher = install.Start();
            launcher.WaitFor("txtProgressText1: Попытка переподключения 1 / 5");
            launcher.WaitFor("txtProgressText1: Ошибка подключения, повторная попытка подключиться через 5(с) 2/5");
            // The second attempt comes after the 5-second wait, so a 10-second timeout is allowed;
            // the final text can take up to 40 seconds, covering the remaining waits of the five
            // attempts.
            launcher.WaitFor("txtProgressText1: Попытка переподключения 2 / 5", 10);
            launcher.WaitFor("txtProgressText1: Запрашиваемый файл не был найден на сервере.", 40);
            launcher.WaitFor("txtStatus: Попробуйте проверить наличие интернет соединения, и попробывать продолжить загрузку.");
            launcher.Send("quit");
            Assert.Equal(0, launcher.WaitForExit());
        }
    }
}
