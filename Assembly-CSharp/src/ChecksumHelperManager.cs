/*
 * Lazily supplies one ChecksumHelperManager component on the scene object named
 * "Launcher3DXInstance". If that object is missing, an unnamed GameObject is created instead. An
 * existing component on the object is reused rather than duplicated.
 */
using UnityEngine;

public class ChecksumHelperManager : MonoBehaviour
{
    private static ChecksumHelperManager instance;

    public static ChecksumHelperManager Instance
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

                instance = ins.GetComponent<ChecksumHelperManager>();

                if (instance == null)
                {
                    instance = ins.AddComponent<ChecksumHelperManager>();
                }
            }

            return instance;
        }
    }
}
