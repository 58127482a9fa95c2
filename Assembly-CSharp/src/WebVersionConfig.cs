/*
 * Parses the server's version JSON into the shared WebVersionConfig.current and validates its
 * fields in a fixed order. It stops at the first missing field, posts an error status and returns
 * false. Zero counts as a missing version and null as a missing string. current is left set on
 * failure, and by then the launcher URL may already carry its suffix.
 */
using UnityEngine;

public class WebVersionConfig {
    public int versionLauncherLatest;
    public int versionGameLatest;

    public string urlLauncherFull;
    public string checksumLauncherFull;

    public string urlGameFull;
    public long filesizeGameFull;

    public string urlPatchConfig;

    public static WebVersionConfig current;

    public static bool Init(string jsonString) {
        // A document that is not JSON, or is empty, is reported as one without a version.
        try {
            current = JsonUtility.FromJson<WebVersionConfig>(jsonString);
        } catch (System.ArgumentException) {
            current = null;
        }
        if (current == null || current.versionLauncherLatest == 0) {
            Main.Instance.StatusMessage("Пришёл ответ от сервера, но мы не нашли там версию игры.", Main.EStatus.Error);
            return false;
        }
        if (current.versionGameLatest == 0) {
            Main.Instance.StatusMessage("Пришёл ответ от сервера, но мы не нашли там версию игры.", Main.EStatus.Error);
            return false;
        }
        if (current.urlLauncherFull == null) {
            Main.Instance.StatusMessage("Пришёл ответ от сервера, но мы не нашли там адреса для скачивания.", Main.EStatus.Error);
            return false;
        }
        // Appends Time.time as a query string; at 12.5 seconds, for example, url becomes url?12.5,
        // so the URL differs with the time of each call.
        current.urlLauncherFull += string.Format("?{0}", Time.time);
        if (current.checksumLauncherFull == null) {
            Main.Instance.StatusMessage("Пришёл ответ от сервера, но мы не нашли там данных для проверки файлов.", Main.EStatus.Error);
            return false;
        }
        Debug.Log("Получили хеш-сумму: " + current.checksumLauncherFull);
        if (current.urlGameFull == null) {
            Main.Instance.StatusMessage("Пришёл ответ от сервера, но мы не нашли там данных для доступа к игровым файлам.", Main.EStatus.Error);
            return false;
        }
        // Gets the same time suffix as the launcher URL; urlPatchConfig gets none.
        current.urlGameFull += string.Format("?{0}", Time.time);
        if (current.urlPatchConfig == null) {
            Main.Instance.StatusMessage("Пришёл ответ от сервера, но мы не нашли там данных для проверки версий.", Main.EStatus.Error);
            return false;
        }
        return true;
    }
}
