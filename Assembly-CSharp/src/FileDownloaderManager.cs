/*
 * Manages a scratch download folder beside the running executable and exposes a lazily created
 * component on "Launcher3DXInstance". Init must run first: it sets fullPathTempFolderLocation,
 * which TempFolderPath builds on, and then wipes and recreates the folder. Before Init the
 * location is empty, so TempFolderPath resolves relative to the working directory.
 */
using System.IO;
using UnityEngine;

public class FileDownloaderManager : MonoBehaviour
{
    static string executableFolder;

    public const string tempFolderName = "3DXLauncherTempDownloaded";

    private static FileDownloaderManager instance;

    public static string fullPathTempFolderLocation = string.Empty;

    /// <summary>
    /// The location must end with a separator, which Init supplies. Example: "/opt/game/" yields
    /// "/opt/game/3DXLauncherTempDownloaded/".
    /// </summary>
    public static string TempFolderPath => fullPathTempFolderLocation + tempFolderName + Path.DirectorySeparatorChar;

    public static FileDownloaderManager Instance
    {
        get
        {
            if (instance == null)
            {
                GameObject ins = GameObject.Find("Launcher3DXInstance");

                if (ins == null)
                {
                    ins = new GameObject();
                }

                instance = ins.GetComponent<FileDownloaderManager>();

                if (instance == null)
                {
                    instance = ins.AddComponent<FileDownloaderManager>();
                }
            }

            return instance;
        }
    }

    public static void RecreateTempFolder()
    {
        DeleteTempFolder();
        Directory.CreateDirectory(TempFolderPath);
    }

    public static void DeleteTempFolder()
    {
        if (Directory.Exists(TempFolderPath))
        {
            try
            {
                Directory.Delete(TempFolderPath, true);
            }
            catch
            {
                // A failed delete is only logged. RecreateTempFolder then still calls
                // CreateDirectory, which succeeds on an existing folder and leaves its old
                // contents in place.
                Debug.Log("TempFolder '" + TempFolderPath + "' cannot be removed. It's fine.");
            }
        }
    }

    public static void Init()
    {
        // Reading Instance here also creates the component if needed.
        if (Instance)
        {
            // The parent of the main module's file is the executable's folder.
            executableFolder = new DirectoryInfo(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName).Parent.FullName + Path.DirectorySeparatorChar;
            fullPathTempFolderLocation = executableFolder;
            RecreateTempFolder();
        }
    }
}
