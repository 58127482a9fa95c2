/*
 * Finds or creates the single hosting component on first use. It prefers an existing scene object
 * with a fixed name and adds the component there. Init stores the patch tool's path and creates
 * the instance early.
 */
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
            // Unity's overloaded == also treats a destroyed component as null, so a replacement is
            // found or created.
            if (instance == null)
            {
                GameObject host = GameObject.Find("Launcher3DXInstance");

                if (host == null)
                {
                    // A new object is unnamed, so later lookups rely on the cached instance and
                    // not on the name.
                    host = new GameObject();
                }

                instance = host.GetComponent<PatcherHelperManager>();

                if (instance == null)
                {
                    instance = host.AddComponent<PatcherHelperManager>();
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
