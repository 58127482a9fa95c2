using UnityEngine;

/// <summary>
/// Keeps the patch tool's path and hosts the PatcherHelper coroutines on the main thread.
/// </summary>
public class PatcherHelperManager : MonoBehaviour
{
    private static PatcherHelperManager instance;

    private static string fullPathExecutableHpatchZ;

    public static string FullPathExecutableHpatchZ => fullPathExecutableHpatchZ;

    public static PatcherHelperManager Instance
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

                instance = ins.GetComponent<PatcherHelperManager>();

                if (instance == null)
                {
                    instance = ins.AddComponent<PatcherHelperManager>();
                }
            }

            return instance;
        }
    }

    public static void Init(string toolPath)
    {
        fullPathExecutableHpatchZ = toolPath;
        _ = Instance;
    }
}
