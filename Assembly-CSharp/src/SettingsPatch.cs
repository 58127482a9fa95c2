/*
 * Parses a JSON reply into the shared SettingsPatch.current and checks it in order: first the
 * server-set error flag (showing its msg), then a null url, then a zero filesize. Each failure
 * calls Main.TaskbarProgress(1f, true), posts an error status and returns false. current stays
 * assigned even on failure, so callers should read it only after a true result.
 */
using UnityEngine;

public class SettingsPatch {
    public string url;
    public long filesize;
    public bool error;
    public string msg;

    public static SettingsPatch current;

    public static bool Init(string jsonString) {
        current = JsonUtility.FromJson<SettingsPatch>(jsonString);

        if (current.error) {
            Main.TaskbarProgress(1f, true);

            Main.Instance.StatusMessage(current.msg, Main.EStatus.Error);
            return false;
        }

        if (current.url == null) {
            Main.TaskbarProgress(1f, true);

            Main.Instance.StatusMessage("Мы не смогли получить адрес обновления клиента. Попробуйте обновить лаунчер позже.", Main.EStatus.Error);
            return false;
        }

        if (current.filesize == 0) {
            Main.TaskbarProgress(1f, true);

            Main.Instance.StatusMessage("Мы не смогли получить информацию о размере клиента. Попробуйте обновить лаунчер позже.", Main.EStatus.Error);
            return false;
        }

        Debug.Log("Получили размер клиента для обновления: " + current.filesize);
        return true;
    }
}
