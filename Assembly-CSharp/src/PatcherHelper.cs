/*
 * Start hands the archive to a SevenZExtractor, whose events are turned into this class's own
 * events. Extraction success deletes the archive and starts Coroutine_PatchFiles on
 * PatcherHelperManager. State moves from Extracting to Patching, then to Success or Error, or to
 * Stopped when Stop is called. ProgressVal serves both phases and goes back to 0 when patching
 * begins. OnFinish fires once, after either the error or the success event, but not on Stop.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Applies a patch archive to the game folder: extracts it into the patch folder, then runs one FilePatcher per file
/// in it, one after another. Events are raised on the main thread through PatcherHelperManager.
/// </summary>
public class PatcherHelper
{
    public delegate void DlgOnFinish(PatcherHelper helper);
    public delegate void DlgOnPatchingProgress(PatcherHelper helper, EEventType evtType);

    /// <summary>
    /// Default holds only until Start. Success, Error and Stopped are final states.
    /// </summary>
    public enum EState
    {
        Default,
        Extracting,
        Patching,
        Success,
        Error,
        Stopped,
    }

    /// <summary>
    /// Default means no error. Here extraction failures set only DiskWrite; patching failures copy
    /// the FilePatcher's error type.
    /// </summary>
    public enum EErrorType
    {
        Default,
        DiskWrite,
        Checksum,
        FilePatchingError,
        OldNotExists,
        PatchedAlreadyExists,
        PatchNotExists,
        Unknown,
    }

    /// <summary>
    /// A run raises its events in declaration order. It stops at ExtractionError or
    /// FilePatchingError when one occurs.
    /// </summary>
    public enum EEventType
    {
        ExtractionStarted,
        ExtractionProgress,
        ExtractionSuccess,
        RemovedPatchArchive,
        ExtractionError,
        FilePatchingStarted,
        FilePatchingProgress,
        FilePatchingSuccess,
        FilePatchingError,
    }

    private readonly string fullPathFolderOld;
    private readonly string fullPathFolderPatched;
    private readonly string fullPathPatch;

    private EState state;
    private EErrorType errorType;
    private SevenZExtractor extractor;
    private FilePatcher filePatcher;
    private UnityEngine.Coroutine coPatching;

    /// <summary>
    /// Set to the number of extracted files when patching begins; filePatchersInProgress then
    /// counts down to 0 as each file succeeds.
    /// </summary>
    public int filePatchersCountMax;
    public int filePatchersInProgress;

    public DlgOnFinish OnFinish;
    public DlgOnPatchingProgress OnPatchingProgress;

    public EState State => state;
    public EErrorType ErrorType => errorType;
    /// <summary>
    /// Ranges over 0..1 for extraction and again for patching.
    /// </summary>
    public float ProgressVal { get; private set; }

    /// <summary>
    /// The game folder, whose files are patched in place.
    /// </summary>
    public string FullPathFolderOld => fullPathFolderOld;

    /// <summary>
    /// The folder the patch archive is extracted into.
    /// </summary>
    public string FullPathFolderPatched => fullPathFolderPatched;

    public string FullPathPatch => fullPathPatch;

    public PatcherHelper(string gameFolder, string patchFolder, string patchArchive)
    {
        fullPathFolderOld = gameFolder;
        fullPathFolderPatched = patchFolder;
        fullPathPatch = patchArchive;
    }

    /// <summary>
    /// Returns a Russian sentence with a leading space, so it can be appended to another message.
    /// Default or any unlisted value gives an empty string.
    /// </summary>
    public static string ErrorDesc(EErrorType type)
    {
        switch (type)
        {
            case EErrorType.DiskWrite:
                return " Не удалось записать файл на диск.";
            case EErrorType.Checksum:
                return " Контрольная сумма файла не совпала.";
            case EErrorType.FilePatchingError:
                return " Не удалось заменить файл игры.";
            case EErrorType.OldNotExists:
                return " Исходный файл игры не открывается или повреждён.";
            case EErrorType.PatchedAlreadyExists:
                return " Обновлённый файл уже существует.";
            case EErrorType.PatchNotExists:
                return " Файл патча не найден.";
            case EErrorType.Unknown:
                return " Неизвестная ошибка.";
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Handlers are attached before extractor.Start, so events raised from within Start still
    /// arrive.
    /// </summary>
    public void Start()
    {
        state = EState.Extracting;
        errorType = EErrorType.Default;
        ProgressVal = 0f;
        extractor = new SevenZExtractor(fullPathPatch, fullPathFolderPatched);
        extractor.OnStatusUpdated += Extractor_OnStatusUpdated;
        extractor.OnExtractionError += Extractor_OnExtractionError;
        extractor.OnExtractionSuccess += Extractor_OnExtractionSuccess;
        extractor.Start();
    }

    /// <summary>
    /// Only the steps that were started get stopped: the extractor while extracting, the coroutine
    /// once it exists, and the current FilePatcher. OnFinish is not raised.
    /// </summary>
    public void Stop()
    {
        if (state == EState.Extracting)
        {
            extractor.Stop();
        }
        if (coPatching != null)
        {
            // Ending the coroutine stops the file loop, so no further FilePatcher is started.
            PatcherHelperManager.Instance.StopCoroutine(coPatching);
        }
        if (filePatcher != null)
        {
            filePatcher.Stop();
        }
        state = EState.Stopped;
    }

    /// <summary>
    /// Extractor event types other than these two are ignored.
    /// </summary>
    private void Extractor_OnStatusUpdated(SevenZExtractor sender, SevenZExtractor.EEventType evtType)
    {
        switch (evtType)
        {
            case SevenZExtractor.EEventType.Started:
                Raise(EEventType.ExtractionStarted);
                break;
            case SevenZExtractor.EEventType.ExtractionProgressBytes:
                // For example, 25 of 100 bytes gives 0.25. The division is in float, so a total of
                // zero gives NaN or infinity instead of throwing.
                ProgressVal = (float)sender.BytesProcessed / sender.BytesProcessedTotal;
                Raise(EEventType.ExtractionProgress);
                break;
        }
    }

    private void Extractor_OnExtractionError(SevenZExtractor sender, SevenZExtractor.EErrorType type)
    {
        // Any extractor error type is reported as DiskWrite. State is set before the events are
        // raised, so handlers already see Error.
        errorType = EErrorType.DiskWrite;
        state = EState.Error;
        Raise(EEventType.ExtractionError);
        OnFinish?.Invoke(this);
    }

    private void Extractor_OnExtractionSuccess(SevenZExtractor sender)
    {
        Raise(EEventType.ExtractionSuccess);
        // File.Delete throws if the archive is locked. The exception leaves this handler, and
        // patching then never starts.
        if (File.Exists(fullPathPatch))
        {
            File.Delete(fullPathPatch);
        }
        Raise(EEventType.RemovedPatchArchive);
        // The coroutine handle is kept so Stop can end it.
        coPatching = PatcherHelperManager.Instance.StartCoroutine(Coroutine_PatchFiles());
    }

    private IEnumerator Coroutine_PatchFiles()
    {
        state = EState.Patching;
        // The file list is taken once, before any patching, and covers every subfolder of the
        // extracted tree.
        var files = new List<string>(Directory.GetFiles(fullPathFolderPatched, "*", SearchOption.AllDirectories));
        filePatchersCountMax = files.Count;
        filePatchersInProgress = files.Count;
        ProgressVal = 0f;
        Raise(EEventType.FilePatchingStarted);

        foreach (string diffFile in files)
        {
            // GetFiles returns paths that start with the folder passed to it. So for folder C:\p
            // and file C:\p\Data\a.bin this gives Data\a.bin, and the target becomes Data\a.bin
            // under the game folder.
            string relativePath = diffFile.Substring(fullPathFolderPatched.Length).TrimStart(Path.DirectorySeparatorChar);
            filePatcher = new FilePatcher(Path.Combine(fullPathFolderOld, relativePath), diffFile, fullPathPatch, Path.GetFileName(relativePath));
            filePatcher.Start();
            // FilePatcher finishes on its own thread; its state is polled here, on the main thread.
            while (filePatcher.State == FilePatcher.EState.InProgress)
            {
                yield return null;
            }
            // Any state other than Success ends the whole run. Remaining files are left untouched,
            // and files already patched stay patched.
            if (filePatcher.State != FilePatcher.EState.Success)
            {
                errorType = filePatcher.ErrorType;
                state = EState.Error;
                Raise(EEventType.FilePatchingError);
                OnFinish?.Invoke(this);
                yield break;
            }
            filePatchersInProgress--;
            // With 4 files, after the third: (4 - 1) / 4 = 0.75. With no files the loop never
            // runs, so there is no division by zero.
            ProgressVal = (float)(filePatchersCountMax - filePatchersInProgress) / filePatchersCountMax;
            Raise(EEventType.FilePatchingProgress);
        }

        // An empty patch folder reaches here at once and counts as success.
        state = EState.Success;
        Raise(EEventType.FilePatchingSuccess);
        OnFinish?.Invoke(this);
    }

    private void Raise(EEventType evtType)
    {
        OnPatchingProgress?.Invoke(this, evtType);
    }
}
