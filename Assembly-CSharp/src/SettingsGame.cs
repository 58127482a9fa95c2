using System.IO;
using UnityEngine;

/// <summary>
/// The installed game's settings, read from Main.fullPathSettingsGame by JsonUtility; false when missing or
/// unreadable.
/// </summary>
public class SettingsGame {
    public int version;

    public static SettingsGame current;

    public static bool Init() {
        try {
            current = JsonUtility.FromJson<SettingsGame>(File.ReadAllText(Main.fullPathSettingsGame));
        }
        catch (System.Exception e) {
            Debug.LogError(e.Message);
            return false;
        }

        return current != null;
    }
}
