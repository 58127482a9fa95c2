using System.Threading;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;

/// <summary>
/// A 7-Zip archive extractor component for Unity3D with an event-based, streamlined approach for extracting to disk.
/// To use, create a new instance of the SevenZExtractor class and then listen to and respond to the events you find useful.
/// This includes progress events for number of files extracted; bytes read; and bytes written.
/// </summary>
public class SevenZExtractor
{
    // MARK: - Event delegates

    public delegate void DlgOnExtractionProgress(SevenZExtractor extractor);
    public delegate void DlgOnExtractionSuccess(SevenZExtractor extractor);
    public delegate void DlgOnExtractionError(SevenZExtractor extractor, EErrorType errorType);
    public delegate void DlgOnStatusUpdated(SevenZExtractor extractor, EEventType evtType);

    // MARK: - Enums

    public enum EState
    {
        Default,
        Extracting,
        Cancelling,
        Success,
    }

    public enum EErrorType
    {
        Default,
        BadInfo,
        DiskWrite,
    }

    public enum EEventType
    {
        Started,
        ExtractionProgressBytes,
        ExtractionProgressBytesRead,
        ExtractionProgressBytesWritten,
        ExtractionProgressFiles,
        Cancelled,
        Stopped,
        Success,
        Error,
    }

    // MARK: - Members

    private int[] extractedFileCount = new int[1];

    private EState state;
    public EState State { get { return state; } }

    private EErrorType errorType;
    public EErrorType ErrorType { get { return errorType; } }

    private string filenameArchive;
    public string FilenameArchive { get { return filenameArchive; } }

    private string pathExtractTo;
    public string PathExtractTo { get { return pathExtractTo; } }

    private Thread extractionThread;

    private ulong bytesReadTotal;
    public ulong BytesReadTotal { get { return bytesReadTotal; } }

    private ulong bytesWrittenTotal;
    public ulong BytesWrittenTotal { get { return bytesWrittenTotal; } }

    /// <summary>
    /// The native extractor writes the extracted file count into slot zero of the array passed to
    /// it; Start resets it to zero.
    /// </summary>
    public int FileCount { get { return extractedFileCount[0]; } }

    private int fileCountTotal;
    public int FileCountTotal { get { return fileCountTotal; } }

    /// <summary>
    /// These read the native plugin's global counters, so they describe the last extraction in the
    /// process rather than this instance alone.
    /// </summary>
    public ulong BytesRead { get { return SevenZipNative.getBytesRead(); } }
    public ulong BytesWritten { get { return SevenZipNative.getBytesWritten(); } }

    public ulong BytesProcessed { get { return BytesRead + BytesWritten; } }
    public ulong BytesProcessedTotal { get { return BytesReadTotal + BytesWrittenTotal; } }

    // Volatile and set last by the worker, so the monitor that sees it also sees the state and
    // event set before it.
    private volatile bool workerDidTerminate;
    private bool workerDidRequestStop;

    private Coroutine coroutineProgressMonitoring;

    private EState deferredDHStatus;
    private EEventType deferredDHEvent;

    // MARK: - Event fields

    public DlgOnExtractionProgress OnExtractionProgress;
    public DlgOnExtractionSuccess OnExtractionSuccess;
    public DlgOnExtractionError OnExtractionError;
    public DlgOnStatusUpdated OnStatusUpdated;

    // MARK: - Constructor, Destructor

    public SevenZExtractor(string filenameArchive, string pathExtractTo)
    {
        this.filenameArchive = filenameArchive;
        this.pathExtractTo = pathExtractTo;

        SevenZExtractorManager.RegisterExtractor(this);

        // Reading Instance forces the manager GameObject to exist, so its Update can later start
        // the progress coroutine.
        _ = (bool)SevenZExtractorManager.Instance;
    }

    /// <summary>
    /// Runs on the finalizer thread, so the static list is touched from outside Unity's main
    /// thread.
    /// </summary>
    ~SevenZExtractor()
    {
        SevenZExtractorManager.UnregisterExtractor(this);
    }

    // MARK: - Public methods

    /// <summary>
    /// Starts the extraction of the provided 7-Zip archive to the provided path. This method detaches extraction to a thread. Be sure to handle it in a saft way!
    /// </summary>
    public void Start()
    {
        if (state != EState.Default)
        {
            logText(string.Format("Не удается запустить SevenZExtractor из-за неверного состояния: {0}", state));
            return;
        }

        state = EState.Extracting;
        extractedFileCount[0] = 0;

        logText("Начинается распаковка 7-Zip " + filenameArchive + " в " + pathExtractTo + "...");

        OnStatusUpdated?.Invoke(this, EEventType.Started);

        var fileInfo = new System.IO.FileInfo(filenameArchive);
        bytesReadTotal = (ulong) fileInfo.Length;

        // get7zInfo fills SevenZipNative.ninfo as a side effect; that list must be read after this
        // call, not before.
        bytesWrittenTotal = SevenZipNative.get7zInfo(filenameArchive, null);

        if (SevenZipNative.ninfo != null)
        {
            fileCountTotal = SevenZipNative.ninfo.Count;
        }
        else
        {
            logText("Ошибка архива: получил неверную информацию...");
            state = EState.Default;
            errorType = EErrorType.BadInfo;
            OnStatusUpdated?.Invoke(this, EEventType.Error);
            return;
        }

        extractionThread = new Thread(ThreadExtraction);
        extractionThread.Start();

        // The coroutine cannot be started from here if Start runs off the main thread, so it is
        // queued for the manager's Update.
        SevenZExtractorManager.ExtractorDeferredProgressMonitoring(this);
    }

    /// <summary>
    /// Stops the extraction thread, allowing it to shut down gracefully. Files will no longer be processed, but files in progress will continue to write to disk.
    /// </summary>
    public void Stop()
    {
        if (state != EState.Extracting)
        {
            logText(string.Format("Не удается остановить SevenZExtractor из-за неверного состояния: {0}", state));
            return;
        }

        // Both flags are set so the monitor finalizes as Cancelling at once; the worker later
        // replaces this with Default/Stopped once the native call returns. The stop request is
        // set before the cancel, so a native call ended by it is never taken for a success.
        workerDidRequestStop = true;
        SevenZipNative.sevenZcancel();
        workerDidTerminate = true;
        deferredDHStatus = EState.Cancelling;
        deferredDHEvent = EEventType.Cancelled;
    }

    /// <summary>
    /// Like Stop, but implements a hard abort, releasing control immediately. Files in progress are not flushed to disk and may fail to write.
    /// </summary>
    public void Terminate()
    {
        if (state != EState.Extracting)
        {
            logText(string.Format("Не удается прервать SevenZExtractor из-за неверного состояния: {0}", state));
            return;
        }

        // Thread.Abort cannot interrupt the native call, so the plugin is told to cancel as well;
        // Abort gives no flush, and the folder is deleted right after so a half-written
        // extraction is not left behind.
        SevenZipNative.sevenZcancel();
        if (extractionThread != null)
        {
            extractionThread.Abort();
        }
        workerDidTerminate = true;
        deferredDHStatus = EState.Default;
        deferredDHEvent = EEventType.Stopped;

        DeleteExtractToFolder();
    }

    /// <summary>
    /// Triggers the progress monitoring coroutine on the MonoBehaviour. This needs to be deferred to a Unity-safe location since it can't be instantiated inside a thread.
    /// </summary>
    public void ProgressMonitoring()
    {
        // Only one monitor may run per extractor, but the handle is never stored, so this branch
        // never runs as written.
        if (coroutineProgressMonitoring != null)
        {
            SevenZExtractorManager.Instance.StopCoroutine(coroutineProgressMonitoring);
        }

        SevenZExtractorManager.Instance.StartCoroutine(Coroutine_ProgressMonitoring());
    }

    // MARK: - Private methods

    System.Collections.IEnumerator Coroutine_ProgressMonitoring()
    {
        int lastFileCount = 0;
        ulong lastBytesRead = 0, lastBytesWritten = 0;

        // Cancelling keeps the loop alive so the worker's later Stopped result can still be
        // delivered.
        while (state == EState.Extracting || state == EState.Cancelling)
        {
            if (state == EState.Extracting)
            {
                // MARK: Update file count
                if (lastFileCount != FileCount)
                {
                    lastFileCount = FileCount;
                    OnStatusUpdated?.Invoke(this, EEventType.ExtractionProgressFiles);
                }

                // MARk: Update read bytes
                if (lastBytesRead != BytesRead)
                {
                    lastBytesRead = BytesRead;
                    OnStatusUpdated?.Invoke(this, EEventType.ExtractionProgressBytes);
                    OnStatusUpdated?.Invoke(this, EEventType.ExtractionProgressBytesRead);
                }

                // MARK: Update written bytes
                if (lastBytesWritten != BytesWritten)
                {
                    lastBytesWritten = BytesWritten;
                    OnStatusUpdated?.Invoke(this, EEventType.ExtractionProgressBytes);
                    OnStatusUpdated?.Invoke(this, EEventType.ExtractionProgressBytesWritten);
                }
            }
            
            // MARK: Deferred finalization
            if (workerDidTerminate)
            {
                state = deferredDHStatus;
                OnStatusUpdated?.Invoke(this, deferredDHEvent);

                if (deferredDHStatus == EState.Success)
                {
                    OnExtractionSuccess?.Invoke(this);
                }

                // Error is reported only for the Default/Error pair that the worker sets on a
                // failed native result.
                if (deferredDHStatus == EState.Default && deferredDHEvent == EEventType.Error)
                {
                    SevenZipNative.sevenZcancel();
                    if (extractionThread != null)
                    {
                        extractionThread.Abort();
                    }
                    OnExtractionError?.Invoke(this, errorType);
                }

                // Cleared after handling so a later result from the worker, such as Stopped after
                // Cancelling, is delivered once more.
                workerDidTerminate = false;
            }

            yield return null;
        }

        yield return null;
    }

    /// <summary>
    /// Runs on the background thread; it must not call Unity APIs other than Debug.Log, only set
    /// fields for the monitor.
    /// </summary>
    private void ThreadExtraction()
    {
        // Clearing the target first means every run extracts into an empty folder.
        DeleteExtractToFolder();

        int result = SevenZipNative.doDecompress7zip(filenameArchive,
                        pathExtractTo,
                        extractedFileCount,
                        true,
                        true, // Filter Files. Patched extractor 16.04
                        null,
                        null);

        // The native call returns 1 on success, also when it was cancelled, so
        // workerDidRequestStop tells the two apart.
        if (result == 1)
        {
            // MARK: Success
            if (!workerDidRequestStop)
            {
                logText("Завершился поток распаковки, а также процесс распаковки.");
                deferredDHStatus = EState.Success;
                deferredDHEvent = EEventType.Success;
                workerDidTerminate = true;
            }
            else
            {
                // MARK: Gracefully stopped, delete unfinished archive
                logText("Распаковка остановлена. Удаляем папку с распаковкой...");
                DeleteExtractToFolder();
                workerDidRequestStop = false;
                deferredDHStatus = EState.Default;
                deferredDHEvent = EEventType.Stopped;
                workerDidTerminate = true;
            }
        }
        else
        {
            // MARK: Fault
            if (result == -6)
            {
                logText(string.Format("Ошибка распаковки: LZMA_RESULT_DATA_ERROR: {0}", result));
            }
            else
            {
                logText(string.Format("Ошибка распаковки: код {0}", result));
            }

            // Every non-success code, including the data error, is reported as DiskWrite.
            errorType = EErrorType.DiskWrite;
            deferredDHStatus = EState.Default;
            deferredDHEvent = EEventType.Error;
            workerDidTerminate = true;
        }
    }

    public bool DeleteExtractToFolder()
    {
        return FileOperations.DeleteDirectory(pathExtractTo);
    }

    private void logText(string value)
    {
        Debug.Log(value);
    }
}
