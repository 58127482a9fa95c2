using System.IO;
using UnityEngine;

/// <summary>
/// The launcher's own settings, read from Main.Instance.fullPathSettingsLauncher by JsonUtility; a missing file is
/// first written with the default values.
/// </summary>
public class SettingsLauncher {
    public int version;
    public string urlVersionLatest = string.Empty;

    public static SettingsLauncher current;

    public static bool Init() {
        string path = Main.Instance.fullPathSettingsLauncher;
        try {
            if (!File.Exists(path)) {
                File.WriteAllText(path, JsonUtility.ToJson(new SettingsLauncher(), true));
            }

            current = JsonUtility.FromJson<SettingsLauncher>(File.ReadAllText(path));
        }
        catch (System.Exception e) {
            Debug.LogError(e.Message);
            return false;
        }

        return current != null;
    }
}
