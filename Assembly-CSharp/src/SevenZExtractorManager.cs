using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Main-thread host for extractor coroutines and shutdown handling; all extractor lists are static
/// and shared.
/// </summary>
public class SevenZExtractorManager : MonoBehaviour
{
    private static SevenZExtractorManager mInstance;

    // MARK: - Static members

    private static List<SevenZExtractor> registeredExtractors = new List<SevenZExtractor>();
    private static List<SevenZExtractor> extractorsForDeferredMonitoring = new List<SevenZExtractor>();

    // MARK: - MonoBehaviour

    void Start()
    {
        // Registered in Start, so the quit hook exists only once the component has run a frame.
        Application.wantsToQuit += WantsToQuit;
    }

    void Update()
    {
        if (extractorsForDeferredMonitoring.Count > 0)
        {
            // Deferred itemization for progress monitoring coroutine. This needs to be done from a MonoBehavior location for Unity safety.
            for (int i = extractorsForDeferredMonitoring.Count - 1; i >= 0; i--)
            {
                if (extractorsForDeferredMonitoring[i] != null)
                {
                    extractorsForDeferredMonitoring[i].ProgressMonitoring();
                }

                extractorsForDeferredMonitoring.RemoveAt(i);
            }
        }
    }

    // MARK: - Static methods

    public static SevenZExtractorManager Instance
    {
        get
        {
            // Compares through Unity's overloaded null check, so a destroyed manager is found or
            // recreated.
            if (mInstance == null)
            {
                // Try to find the instance
                GameObject go = GameObject.Find("SevenZExtractorManager");

                // Try to create an instance
                if (go == null)
                {
                    // A new object gets Unity's default name, so a later Find by name will not
                    // locate it; mInstance keeps the reference instead.
                    go = new GameObject();
                }

                // Try to add the control if it's not already attached
                mInstance = go.GetComponent<SevenZExtractorManager>();
                if (mInstance == null)
                {
                    mInstance = go.AddComponent<SevenZExtractorManager>();
                }
            }

            return mInstance;
        }
    }

    /// <summary>
    /// This is static for the singleton, so SevenZExtractor needs to call this directly.
    /// </summary>
    public static void RegisterExtractor(SevenZExtractor extractor)
    {
        registeredExtractors.Add(extractor);
    }

    /// <summary>
    /// This is static for the singleton, so SevenZExtractor needs to call this directly.
    /// </summary>
    public static void UnregisterExtractor(SevenZExtractor extractor)
    {
        registeredExtractors.Remove(extractor);
    }

    /// <summary>
    /// Defers progress monitoring until the ManagerGameObject is available. Only required once per extractor.
    /// </summary>
    public static void ExtractorDeferredProgressMonitoring(SevenZExtractor extractor)
    {
        extractorsForDeferredMonitoring.Add(extractor);
    }

    /// <summary>
    /// Notifies all active SevenZExtractor objects that we're closing out, terminating any further processing. The game needs to be able to finalize and close to avoid temporary files getting locked open.
    /// </summary>
    public static bool WantsToQuit()
    {
        // Terminate only acts on extractors still Extracting and logs for the rest; returning true
        // never blocks quitting.
        foreach (SevenZExtractor extractor in registeredExtractors)
        {
            extractor.Terminate();
        }

        return true;
    }
}
