using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Main : MonoBehaviour
{
    /// <summary>
    /// Current pipeline step, held in appState. DownloadFiles_CoroutineUpdatedInData,
    /// OnHashCalculated, GetCompressedUpdateTypeString, OnPlayClicked, OnPauseClicked and
    /// WantsToQuit all switch on it. A step only gets pause, resume or a controlled stop if it is
    /// handled in the matching switch.
    /// </summary>
    enum OperationStep
    {
        Default            = 0,  // остановлено
        fatalError         = 1,  // кирдык
        downloadingWebVersion = 2,  // получение информации о версии
        checkingLauncherIntegrity = 3,  // проверка целостности лаунчера
        downloadingLauncherUpdate = 4,  // загрузка обновления
        downloadingFullGame      = 5,  // закачка полной игры
        extractingLauncherUpdate = 6, // разархивирование архива с обновлением
        extractingFullGame       = 7, // распаковка архива полной игры
        extractingPatch          = 8, // распаковка архива патча
        extractingRepairKit      = 9, // распаковка архива с починочным набором
        calculatingChecksumLauncherUpdate = 10, // вычисление ХЭШа обновления
        calculatingChecksumFullGame      = 11, // вычисление ХЭШа архива полной игры
        calculatingChecksumPatch         = 12, // вычисление ХЭШа патча
        calculatingChecksumRepairKit     = 13, // вычисление ХЭШа починочного набора
        checkingGameVersion      = 14, // проверка версии игры
        checkingGameIntegrity    = 15, // проверка целостности файлов игры
        downloadingPatchConfig   = 16, // получение информации о релизе патча поставленного в очередь на загрузку
        downloadingRepairKitConfig = 17, // получение информации о последнем доступном починочном наборе
        downloadingPatch         = 18, // закачка патча
        downloadingRepairKit     = 19, // получение починочного набора
        applyingPatch            = 20, // применение патча
        applyingRepairKit        = 21, // применение чинилки
        swappingPatchedFolder    = 22, // Замена папки
    }

    // Что выполнить после того, как игра будет закрыта
    enum GameWaitReason
    {
        /// <summary>
        /// GameRetrySequence goes back into RequestRepair once the game executable's window is
        /// gone.
        /// </summary>
        RepairKit,
        /// <summary>
        /// GameRetrySequence goes back into PrepareGameDownloadUpdateingPatch once the game
        /// executable's window is gone.
        /// </summary>
        Patch,
    }

    /// <summary>
    /// WantsToQuit switches on this first. Exiting lets a quit through, ControlledExiting blocks it
    /// while a stop coroutine works, and only Normal goes on to look at appState.
    /// </summary>
    public enum EMode
    {
        Normal = 0,                // Обычный запуск
        Updated = 1,               // Программа обновилась
        UnknownLocation = 2,       // лаунчер стоит в неизвестной директории
        ControlledExiting = 3,     // Программа запросила сама себя закрыться
        Exiting = 4                // Программа завершает работу
    }

    /// <summary>
    /// StatusMessage stores this in the status field and maps it to exactly one icon, or none for
    /// Default. Attention and Error also flash the window, and Error turns the taskbar red.
    /// WantsToQuit reads the stored value in Updated and Normal modes.
    /// </summary>
    public enum EStatus
    {
        Default,    // Нейтральное сообщение
        Attention,  // сообщение о том, что действие потребует дополнительного времени
        Success,    // положительный результат
        Error,      // негативный результат
    }

    /// <summary>
    /// PathsInitialize fills this and the other path fields once, from the executable's location.
    /// fullPathLauncherFolder ends with a directory separator and fullPathLauncher does not, so
    /// code appends names to the first directly and to the second after an explicit separator.
    /// </summary>
    static string fullPathLauncherFolder;
    static string fullPathLauncher;
    /// <summary>
    /// Settings file of the launcher, inside the launcher's own folder. It uses the same file name
    /// constant as fullPathSettingsGame.
    /// </summary>
    public string fullPathSettingsLauncher = "";
    /// <summary>
    /// Name of the folder that directly contains the executable. Start compares it with fixed names
    /// to choose between normal start, updated-copy start and unknown location.
    /// </summary>
    static string nameAppFolder;

    /// <summary>
    /// These three launcher folders are siblings under fullPathLauncherFolder, each stored with a
    /// trailing separator. Old holds the copy that runs normally, and Update receives a freshly
    /// extracted launcher update.
    /// </summary>
    static string fullPathLauncherFolderOld;
    static string fullPathLauncherFolderNew;
    static string fullPathLauncherFolderUpdate;

    /// <summary>
    /// Storage folder for the full game archive, so a complete download can be found and reused by
    /// DoReinstallGame.
    /// </summary>
    static string fullPathArchivesFolder;
    static string fullPathGameArchive;

    static string fullPathLauncherOld;
    static string fullPathLauncherNew;
    static string fullPathLauncherUpdate;

    /// <summary>
    /// Leftovers of earlier update runs. DeleteFolderForFilesForPatchingAndUpdate removes them on
    /// each normal start outside the editor.
    /// </summary>
    static string fullPathLauncherUpdateArchiveFolderPatched;
    static string fullPathLauncherUpdateArchive;
    static string fullPathLauncherUpdateArchiveFolderOld;
    static string fullPathLauncherLeftoverFile;

    /// <summary>
    /// Game install folder, stored with a trailing separator. The game executable, the game
    /// settings file and the game hash list are resolved inside it.
    /// </summary>
    static string fullPathGameFolderFull;
    static string fullPathPatchFolderOld;
    static string fullPathGameFull;
    static string fullPathRepairKitFolder;
    static string fullPathGameHashListFile;
    static string fullPathLauncherHashListFile;
    static string fullPathPatcherTool;
    /// <summary>
    /// Settings file inside the game folder, built from the same file name constant as the
    /// launcher's settings file.
    /// </summary>
    public static string fullPathSettingsGame = "";

    /// <summary>
    /// Static, so it lasts for the life of the process. StartRepairKitConfigDownload sets it, and a
    /// successful patch clears it. RequestRepair offers reinstalling instead of downloading a
    /// second repair kit when it is already set, so repairs cannot repeat forever.
    /// </summary>
    static bool repairAttempted = false;

    public RectTransform rootRect;
    public Text txtStatus;
    public Text txtVersionLauncher;
    public Text txtVersionGame;
    /// <summary>
    /// Spinner rotated every frame in Update. The null check there lets the scene leave it
    /// unassigned.
    /// </summary>
    public RectTransform tTestProgressAnimation;
    public Image imgIconError;
    public Image imgIconAttention;
    public Image imgIconSuccess;
    /// <summary>
    /// pbSecondary is optional: every use is guarded by a Unity truthiness check. pbPrimary is used
    /// without a guard and must be assigned.
    /// </summary>
    public ProgressBar pbSecondary;
    public ProgressBar pbPrimary;
    public UiProgressControls progressControls;
    public Text txtProgressText1;
    public Text txtProgressText2;
    public GameObject goReinstallGame;
    public RectTransform tModalWindow;

    public EMode mode = EMode.Normal;
    public EStatus status = EStatus.Default;

    /// <summary>
    /// Downloader of the current step. Each Prepare* method replaces it, and OnPlayClicked,
    /// OnPauseClicked and StopDownloadingSequence act on whichever one was created last.
    /// </summary>
    HttpDownloader currentDownloader;
    Coroutine coProcessController;
    Coroutine coUpdatedLauncher;
    /// <summary>
    /// WantsToQuit clears this in Updated mode. LauncherUpdateSequence then quits after copying
    /// instead of starting the refreshed launcher.
    /// </summary>
    bool launchAfterUpdate = true;

    #region Game Integrity
    /// <summary>
    /// The worker thread sets the two flags, and IntegrityCheckSequence polls them once per frame.
    /// gameHashTestRunning must be true before the thread starts, or the polling loop would end at
    /// once.
    /// </summary>
    Coroutine coGameIntegrityCheck;
    bool gameHashTestRunning;
    bool gameHashTestPassed;
    /// <summary>
    /// Path-to-hash map, filled by the worker thread while the coroutine reads its Count for
    /// progress. Each check allocates a new one.
    /// </summary>
    Dictionary<string, string> gameFilesHashes;
    /// <summary>
    /// Incremented on the worker thread after each file, and read on the main thread only to draw
    /// progress.
    /// </summary>
    int gameFilesTested;
    Thread threadGameHash;
    Coroutine coStopGameIntegrity;
    #endregion

    /// <summary>
    /// Set in Start. WantsToQuit is static and reaches the component only through Instance.
    /// </summary>
    static Main _INSTANCE;
    public static Main Instance
    {
        get
        {
            return _INSTANCE;
        }
    }

    /// <summary>
    /// Last value pushed to the taskbar. TaskbarProgress uses it to skip changes smaller than
    /// 0.005.
    /// </summary>
    static float lastTaskbarProgressValue;

    Coroutine delExit;
    Coroutine coWaitWindow;
    Coroutine coStopUnpacking;
    Coroutine coStopPatching;
    Coroutine coCloseApp;
    Coroutine coStopValidating;
    Coroutine coStartTestCoroutine;

    /// <summary>
    /// Read in WantsToQuit's Normal branch. When true and the stored status is Error, a quit is
    /// allowed at once, whatever step is running.
    /// </summary>
    static bool allowExitOnError;

    #region Launcher Integrity
    Coroutine coLauncherIntegrityCheck;
    bool launcherHashTestRunning;
    bool launcherHashTestPassed;
    Dictionary<string, string> launcherFilesHashes;
    int launcherFilesTested;
    Thread threadLauncherHash;
    Coroutine coStopLauncherIntegrity;
    #endregion

    /// <summary>
    /// FileHasher of the latest checksum step. StopValidatingSequence stops it and deletes the file
    /// it was hashing.
    /// </summary>
    FileHasher fileHasher;
    Coroutine coExtractLauncherUpdate;
    /// <summary>
    /// Extractor of the latest extraction. The launcher, game and repair kit paths each create a
    /// new one. OnPlayClicked restarts it after an error, and StopUnpackingSequence stops it.
    /// </summary>
    SevenZExtractor sevenZExtractor;
    Coroutine coGameFilesProcess;
    Coroutine coGameVerification;
    Coroutine coPatchVerification;
    PatcherHelper patcherHelper;
    Coroutine coRepairKitVerification;
    Coroutine coRepairKitExtraction;
    Coroutine coRepairKitFileMove;
    Coroutine coPatchedFolderSwap;
    /// <summary>
    /// WantsToQuit sets this during swappingPatchedFolder, so the folder move is not interrupted.
    /// PatchedFolderSwapSequence then quits instead of continuing.
    /// </summary>
    bool quitAfterSwap;

    /// <summary>
    /// Written at the start of each step and read by the callbacks and WantsToQuit to decide what
    /// follows or how to stop.
    /// </summary>
    OperationStep appState;

    /// <summary>
    /// Must run after PathsInitialize, because the patcher manager receives fullPathPatcherTool. It
    /// is called from each of the three startup paths, after their early checks.
    /// </summary>
    private void InitializeManagers()
    {
        FileHasher.Init();
        FileDownloaderManager.Init();
        PatcherHelperManager.Init(fullPathPatcherTool);
        // The value is discarded; the property is read only for what its getter does on first
        // access.
        _ = SevenZExtractorManager.Instance;
    }

    /// <summary>
    /// Registers the quit hook before any work starts, so every later quit request, including one
    /// during startup, is routed through WantsToQuit.
    /// </summary>
    private void Start()
    {
        Application.wantsToQuit += WantsToQuit;
        if (!Application.isEditor)
        {
            // Sizes the player window to the root UI rectangle in pixels, windowed, before the
            // frame is removed.
            Screen.SetResolution((int)rootRect.rect.width, (int)rootRect.rect.height, false);
            QualitySettings.maxQueuedFrames = 0;
            Application.targetFrameRate = 60;
            // Keeps the game loop, and with it coroutines and progress polling, running while the
            // window is unfocused.
            Application.runInBackground = true;
            BorderlessWindow.SetFramelessWindow();
            Window.AboveRendering();
        }

        if (pbSecondary)
            pbSecondary.val = 1f;

        // The primary bar shows an indeterminate state until a step sets a real fraction.
        pbPrimary.Mode = ProgressBar.EMode.ProgressUnknown;

        // Assigned before the paths and UI are set up, because WantsToQuit dereferences Instance
        // on any quit request.
        _INSTANCE = this;
        PathsInitialize();
        ProgressControlsInit();

        txtProgressText1.text = string.Empty;
        txtProgressText2.text = string.Empty;
        txtVersionLauncher.text = string.Empty;
        txtVersionGame.text = string.Empty;

        // If the launcher folder cannot be written, startup stops here with an error. No pipeline
        // starts, appState stays Default, and WantsToQuit allows closing.
        if (!FileOperations.IsFolderWritable(fullPathLauncher))
        {
            StatusMessage("Невозможно определить путь к лаунчеру. Запуск заблокирован.", EStatus.Error);
            return;
        }

        // If the launcher settings cannot be created or loaded, the failure is only logged and no
        // startup path runs.
        if (SettingsLauncher.Init())
        {
            txtVersionLauncher.text = string.Format("Текущая версия лаунчера {0}", SettingsLauncher.current.version);
            StatusMessage("Готов к работе", EStatus.Default);

            // Chooses the startup path by folder name. The second name is the same constant that
            // ends fullPathLauncherFolderOld, and the name for ProcessUpdatedLauncher is the
            // constant that ends fullPathLauncherFolderUpdate. Any other folder gives the inert
            // unknown-location mode.
            if (nameAppFolder == StringDecoder.amx(1200106604) || nameAppFolder == StringDecoder.amx(1200106622))
                ProcessContinue();
            else if (nameAppFolder == StringDecoder.amx(1200106575))
                ProcessUpdatedLauncher();
            else
                ProcessLaunch();
        }
        else
            Debug.Log("Не удалось создать конфигурационный файл лаунчера.");
    }

    /// <summary>
    /// Derives every path from the executable's location. Example: with the executable at
    /// R\L\app.exe, fullPathLauncher is R\L, fullPathLauncherFolder is R\ and nameAppFolder is L.
    /// The sibling folders and the game folder are then placed under R\.
    /// </summary>
    private void PathsInitialize()
    {
        DirectoryInfo inf;

        // In a player, MainModule.FileName is the executable file, so Parent is its folder. In the
        // editor, Application.dataPath stands in as the starting point, so the same Parent steps
        // land on project-relative folders.
        if (!Application.isEditor)
            inf = new DirectoryInfo(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
        else
            inf = new DirectoryInfo(Application.dataPath);

        // The trailing separator lets the following lines append names directly.
        fullPathLauncherFolder = inf.Parent.Parent.FullName + Path.DirectorySeparatorChar;
        fullPathLauncher = inf.Parent.FullName;
        fullPathSettingsLauncher = fullPathLauncher + Path.DirectorySeparatorChar + StringDecoder.amx(1200106510);

        // Logged so the chosen startup path can be traced from the log.
        nameAppFolder = inf.Parent.Name;
        Debug.Log(nameAppFolder);

        fullPathLauncherFolderOld = fullPathLauncherFolder + StringDecoder.amx(1200106622) + Path.DirectorySeparatorChar;
        fullPathLauncherFolderNew = fullPathLauncherFolder + StringDecoder.amx(1200106978) + Path.DirectorySeparatorChar;
        fullPathLauncherFolderUpdate = fullPathLauncherFolder + StringDecoder.amx(1200106575) + Path.DirectorySeparatorChar;

        /// Полные пути к исполняемым файлам лаунчера
        fullPathLauncherOld = fullPathLauncherFolderOld + StringDecoder.amx(1200106996);
        // The three launcher copies share one executable file name and differ only by folder.
        // StartContentLauncher runs the Old copy and StartUpdatedLauncher the Update copy.
        fullPathLauncherNew = fullPathLauncherFolderNew + StringDecoder.amx(1200106996);
        fullPathLauncherUpdate = fullPathLauncherFolderUpdate + StringDecoder.amx(1200106996);

        // The Patched and Old archive folders get trailing separators, while the archive and
        // leftover entries are plain file paths under fullPathLauncherFolder.
        fullPathLauncherUpdateArchiveFolderPatched = fullPathLauncherFolder + StringDecoder.amx(1200106954) + Path.DirectorySeparatorChar;
        fullPathLauncherUpdateArchive = fullPathLauncherFolder + StringDecoder.amx(1200106975);
        fullPathLauncherUpdateArchiveFolderOld = fullPathLauncherFolder + StringDecoder.amx(1200106929) + Path.DirectorySeparatorChar;
        fullPathLauncherLeftoverFile = fullPathLauncherFolder + StringDecoder.amx(1200106882);

        /// Полный путь к папке с игрой
        if (Application.isEditor)
            fullPathGameFolderFull = fullPathLauncher + Path.DirectorySeparatorChar + StringDecoder.amx(1200106900) + Path.DirectorySeparatorChar;
        else
            fullPathGameFolderFull = fullPathLauncherFolder + StringDecoder.amx(1200106868) + Path.DirectorySeparatorChar;

        /// Полный путь к папке с оригинальными файлами при применении патча
        if (Application.isEditor)
            fullPathPatchFolderOld = fullPathLauncher + Path.DirectorySeparatorChar + StringDecoder.amx(1200106817);
        else
            fullPathPatchFolderOld = fullPathLauncherFolder + StringDecoder.amx(1200106790) + Path.DirectorySeparatorChar;

        /// Полный путь к папке, куда распаковывается починочный набор
        if (Application.isEditor)
            fullPathRepairKitFolder = fullPathLauncher + Path.DirectorySeparatorChar + StringDecoder.amx(1200106808) + Path.DirectorySeparatorChar;
        else
            fullPathRepairKitFolder = fullPathLauncherFolder + StringDecoder.amx(1200106215) + Path.DirectorySeparatorChar;

        /// Хранилище архивов и полный архив игры в нем
        fullPathArchivesFolder = fullPathLauncherFolder + StringDecoder.amx(1200106231) + Path.DirectorySeparatorChar;
        // Fixed location of the full game archive. DoReinstallGame checks it for reuse, and
        // MoveGameArchiveToStorage moves a finished download here.
        fullPathGameArchive = fullPathArchivesFolder + StringDecoder.amx(1200106185);

        // Полный путь к исполняемому файлу с локальной игрой
        fullPathGameFull = fullPathGameFolderFull + StringDecoder.amx(1200106204);
        // The game's settings file uses the same name constant as fullPathSettingsLauncher, but
        // inside the game folder.
        fullPathSettingsGame = fullPathGameFolderFull + StringDecoder.amx(1200106510);
        // The game and launcher hash lists share one file name, each inside the folder it
        // describes. TestFilesIntegrity resolves the listed paths relative to that same folder.
        fullPathGameHashListFile = fullPathGameFolderFull + StringDecoder.amx(1200106158);
        fullPathLauncherHashListFile = fullPathLauncher + Path.DirectorySeparatorChar + StringDecoder.amx(1200106158);
        // Path of the patch tool inside the launcher folder, handed to PatcherHelperManager by
        // InitializeManagers.
        fullPathPatcherTool = fullPathLauncher + Path.DirectorySeparatorChar + StringDecoder.amx(1200106117);
    }

    /// <summary>
    /// Binds the play and pause buttons. Both handlers switch on appState, so one pair of buttons
    /// serves downloads, extraction and patching.
    /// </summary>
    private void ProgressControlsInit()
    {
        progressControls.clkPlay.AddListener(OnPlayClicked);
        progressControls.clkPause.AddListener(OnPauseClicked);
    }

    /// <summary>
    /// First network step of a normal start. The downloader keeps the result for GetText, which
    /// OnWebVersionDownloaded reads, instead of a temp file as the Default-mode downloads use.
    /// </summary>
    private void PrepareWebVersionInformationDownloader()
    {
        // Set before Start so the status handler and WantsToQuit see this step. In this step
        // WantsToQuit lets the app close immediately.
        appState = OperationStep.downloadingWebVersion;
        currentDownloader = new HttpDownloader(SettingsLauncher.current.urlVersionLatest, HttpDownloader.StorageMode.NoFileStreaming);

        currentDownloader.OnStatusChanged += DownloadFiles_CoroutineUpdatedInData;
        currentDownloader.OnCompleted += OnWebVersionDownloaded;

        currentDownloader.Start(true);
        /// Включаем панель в режим отображения в панели задач загрузки
        Window.Taskbar.ResetProgress();
        Window.Taskbar.SetProgressColor(Window.TaskbarColor.Loading);
    }

    private void PreparePatchConfigDownloader()
    {
        appState = OperationStep.downloadingPatchConfig;
        // The patch config is chosen by the installed version. With version 7, the request goes to
        // urlPatchConfig followed by "7", so the server answers for the next patch from that
        // version.
        currentDownloader = new HttpDownloader(WebVersionConfig.current.urlPatchConfig + SettingsGame.current.version, HttpDownloader.StorageMode.NoFileStreaming);

        currentDownloader.OnStatusChanged += DownloadFiles_CoroutineUpdatedInData;
        currentDownloader.OnCompleted += OnPatchConfigDownloaded;

        currentDownloader.Start(true);
        Window.Taskbar.ResetProgress();
        Window.Taskbar.SetProgressColor(Window.TaskbarColor.Loading);
    }

    private void PrepareRepairKitConfigDownloader()
    {
        appState = OperationStep.downloadingRepairKitConfig;
        // Same address as the patch config plus a fixed suffix, so the repair kit config also
        // depends on the installed game version.
        currentDownloader = new HttpDownloader(WebVersionConfig.current.urlPatchConfig + SettingsGame.current.version + StringDecoder.amx(1200106090), HttpDownloader.StorageMode.NoFileStreaming);

        currentDownloader.OnStatusChanged += DownloadFiles_CoroutineUpdatedInData;
        currentDownloader.OnCompleted += OnRepairKitConfigDownloaded;

        currentDownloader.Start(true);
        Window.Taskbar.ResetProgress();
        Window.Taskbar.SetProgressColor(Window.TaskbarColor.Loading);
    }

    /// <summary>
    /// Обычный запуск: проверка обновлений.
    /// </summary>
    private void ProcessContinue()
    {
        if (coProcessController != null)
            StopCoroutine(coProcessController);
        StartCoroutine(StartupSequence());
    }

    /// <summary>
    /// Normal startup. It first refuses to run beside another launcher instance, then prepares
    /// managers, clears leftovers and starts the version download.
    /// </summary>
    IEnumerator StartupSequence()
    {
        mode = EMode.Normal;
        // IsLauncherRunning needs at least two matching windows, so a single matching window does
        // not block startup.
        if (IsLauncherRunning())
        {
            StatusMessage(StringDecoder.amx(1200100799), EStatus.Error);
            DelayedExit(StringDecoder.amx(1200100723));
            yield break;
        }

        // Managers are set up only after the duplicate-instance check, so a refused start never
        // initialises them.
        InitializeManagers();
        if (!Application.isEditor)
        {
            // Best-effort cleanup of earlier update runs, skipped in the editor. Any exception
            // ends the cleanup early and is swallowed, so startup continues with whatever is left.
            try
            {
                DeleteFolderForFilesForPatchingAndUpdate();
                DeleteLauncherUpdateFolder();
            }
            catch
            {
            }
        }
        // The rest of the normal flow continues from OnWebVersionDownloaded.
        PrepareWebVersionInformationDownloader();
    }

    /// <summary>
    /// Запуск из папки с обновлением лаунчера.
    /// </summary>
    private void ProcessUpdatedLauncher()
    {
        if (coUpdatedLauncher != null)
            StopCoroutine(coUpdatedLauncher);
        StartCoroutine(LauncherUpdateSequence());
    }

    /// <summary>
    /// Runs in the freshly extracted copy in the update folder. It waits for the previous launcher
    /// to close, copies itself over the folder in fullPathLauncherFolderOld and starts that copy.
    /// </summary>
    IEnumerator LauncherUpdateSequence()
    {
        mode = EMode.Updated;
        // This title is the one StartUpdatedLauncher waits for and IsUpdatedLauncherRunning
        // counts.
        Window.SetTitle(StringDecoder.amx(1200100652));
        // The previous launcher's files must be closed before CopyLauncherUpdateToContent deletes
        // and overwrites its folder.
        yield return LauncherWindowWaiter();

        InitializeManagers();
        StatusMessage(StringDecoder.amx(1200100627), EStatus.Default);
        if (Application.isEditor)
        {
            StatusMessage(StringDecoder.amx(1200099956), EStatus.Default);
            yield break;
        }

        var _success = false;
        var _counter = 0;
        var _maxCounter = 10;
        // The copy is tried before each count check. Ten failures show attempts 0 to 9 with a
        // one-second wait each, then an eleventh copy runs before the loop gives up. A success at
        // any attempt ends the loop at once.
        while (!(_success = CopyLauncherUpdateToContent()) && _counter < _maxCounter)
        {
            StatusMessage(string.Format(StringDecoder.amx(1200100088), _counter, _maxCounter), EStatus.Default);
            _counter++;
            yield return new WaitForSeconds(1f);
        }
        if (!_success)
        {
            StatusMessage(StringDecoder.amx(1200100031), EStatus.Error);
            yield break;
        }

        // launchAfterUpdate is false if the user asked to close while this sequence ran. Mode
        // Exiting then makes the following Application.Quit pass WantsToQuit.
        if (launchAfterUpdate)
        {
            StartContentLauncher();
        }
        else
        {
            mode = EMode.Exiting;
            Application.Quit();
        }
    }

    /// <summary>
    /// Leaves the app inert with an unknown-location message. WantsToQuit allows closing in this
    /// mode at any time.
    /// </summary>
    private void ProcessLaunch()
    {
        mode = EMode.UnknownLocation;
        StatusMessage("Неизвестный режим запуска!!!", EStatus.Default);

        InitializeManagers();
    }

    /// <summary>
    /// Подготовка к загрузке обновления лаунчера.
    /// </summary>
    private void PrepareLauncherDownloadNewVersion()
    {
        // In this step WantsToQuit routes a close to StopDownloadingAndExit, and the play and
        // pause buttons act on this downloader.
        appState = OperationStep.downloadingLauncherUpdate;
        currentDownloader = new HttpDownloader(WebVersionConfig.current.urlLauncherFull, HttpDownloader.StorageMode.Default);

        currentDownloader.OnStatusChanged += DownloadFiles_CoroutineUpdatedInData;
        currentDownloader.OnCompleted += OnLauncherUpdateDownloaded;
        pbPrimary.val = 0f;
        currentDownloader.Start(true);

        // The user can pause this download, and OnPauseClicked handles pausing in this step.
        progressControls.ShowPause();
        Window.Taskbar.ResetProgress();
    }

    /// <summary>
    /// The presence of the game executable decides between the version and integrity path and a
    /// full reinstall.
    /// </summary>
    private void CheckGameInstallation()
    {
        StatusMessage(StringDecoder.amx(1200106024), EStatus.Default);
        Debug.Log(StringDecoder.amx(1200105990) + fullPathGameFull);
        if (File.Exists(fullPathGameFull))
        {
            StatusGameVersionCheckPersonalRelease();
            return;
        }
        DoReinstallGame();
    }

    /// <summary>
    /// Подготовка к загрузке полного архива игры.
    /// </summary>
    private void PrepareGameDownloadFull()
    {
        // The archives folder must exist or be creatable and be writable. Otherwise the step ends
        // in fatalError, in which WantsToQuit lets the app close.
        if (!CheckForArchivesStorage())
        {
            StatusMessage(StringDecoder.amx(1200106014), EStatus.Error);
            appState = OperationStep.fatalError;
            return;
        }

        appState = OperationStep.downloadingFullGame;
        // Switches the bar from indeterminate to a real fraction, which the download progress
        // events then fill.
        pbPrimary.Mode = ProgressBar.EMode.Default;
        pbPrimary.val = 0f;
        currentDownloader = new HttpDownloader(WebVersionConfig.current.urlGameFull, HttpDownloader.StorageMode.Default);

        currentDownloader.OnStatusChanged += DownloadFiles_CoroutineUpdatedInData;
        currentDownloader.OnCompleted += OnFullGameDownloaded;
        currentDownloader.Start(true);

        progressControls.ShowPause();
    }

    /// <summary>
    /// Подготовка к загрузке патча для текущей версии игры.
    /// </summary>
    private void PrepareGameDownloadUpdateingPatch()
    {
        // Patching must not touch files of a running game. GameRetrySequence waits for the game to
        // close and calls this method again, which repeats the check.
        if (GameExecutableIsRunning())
        {
            WaitForGameExitAndRetry(GameWaitReason.Patch);
            return;
        }

        appState = OperationStep.downloadingPatch;

        Debug.Log(string.Format("Имя файла патча которое будет загружаться: {0}, и его размер: {1}", SettingsPatch.current.url, SettingsPatch.current.filesize));
        // Uses the URL and size that OnPatchConfigDownloaded loaded into SettingsPatch.
        // PatchVerificationSequence later compares the downloaded length with that size.
        currentDownloader = new HttpDownloader(SettingsPatch.current.url, HttpDownloader.StorageMode.Default);
        /// событие об обновлении данных для отображения на экране
        currentDownloader.OnStatusChanged += DownloadFiles_CoroutineUpdatedInData;
        /// событие об завершении процесса загрузки
        currentDownloader.OnCompleted += OnPatchDownloaded;

        currentDownloader.Start(true);

        progressControls.ShowPause();
    }

    /// <summary>
    /// Подготовка к загрузке починочного набора.
    /// </summary>
    private void PrepareGameDownloadRepairKit()
    {
        appState = OperationStep.downloadingRepairKit;

        // SettingsPatch here holds the repair kit config loaded by OnRepairKitConfigDownloaded,
        // because both configs are parsed into the same object.
        currentDownloader = new HttpDownloader(SettingsPatch.current.url, HttpDownloader.StorageMode.Default);

        currentDownloader.OnStatusChanged += DownloadFiles_CoroutineUpdatedInData;
        currentDownloader.OnCompleted += OnRepairKitDownloaded;
        currentDownloader.Start(true);

        progressControls.ShowPause();
    }

    /// <summary>
    /// Процедура выполнения проверки целостности основых файлов игры.
    /// </summary>
    private void StartGameIntegrityCheck()
    {
        // Stops a previous polling coroutine before starting a new one, so two loops never drive
        // the same progress UI.
        if (coGameIntegrityCheck != null)
            StopCoroutine(coGameIntegrityCheck);
        coGameIntegrityCheck = StartCoroutine(IntegrityCheckSequence());
    }

    /// <summary>
    /// Hashes the game files on a worker thread while this coroutine draws progress each frame. A
    /// pass launches the game, and a failure goes to RequestRepair.
    /// </summary>
    IEnumerator IntegrityCheckSequence()
    {
        appState = OperationStep.checkingGameIntegrity;
        Debug.Log("Подготовка к проверке целостности файлов");
        StatusMessage("Выполнение проверки набора файлов игры.", EStatus.Default);
        txtProgressText1.text = "Загрузка информации о последних версиях файлов для проверки целостности...";
        txtProgressText2.text = string.Empty;

        pbPrimary.val = 0f;
        if (pbSecondary)
            pbSecondary.val = 0f;

        // Flags are reset before the thread starts. A running flag left false by an earlier check
        // would end the loop below at once.
        gameHashTestRunning = true;
        gameHashTestPassed = false;
        gameFilesTested = 0;
        // New map per run, so entries from an earlier check never inflate the count.
        gameFilesHashes = new Dictionary<string, string>();

        threadGameHash = new Thread(new ThreadStart(ThreadTestGameIntegrity));
        threadGameHash.Start();

        // Example: with 120 listed files and 30 hashed, the text shows file 30 of 120 and the bar
        // 0.25.
        while (gameHashTestRunning)
        {
            // Until the worker has parsed the list, Count is zero. Skipping the update avoids a
            // division by zero and a meaningless 0 of 0.
            if (gameFilesHashes.Count > 0)
            {
                txtProgressText2.text = string.Format("Проверка файла №{0} | Всего файлов: {1}", gameFilesTested, gameFilesHashes.Count);
                if (pbSecondary)
                    pbSecondary.val = 0f;
                pbPrimary.val = (float)gameFilesTested / gameFilesHashes.Count;
                TaskbarProgress(pbPrimary.val);
            }
            yield return null;
        }

        // A missing or unreadable list, any missing file or any hash mismatch ends up here.
        if (!gameHashTestPassed)
        {
            RequestRepair();
            yield break;
        }

        // The last in-loop update may lag behind the worker, so the finished state is drawn
        // explicitly as count of count.
        txtProgressText2.text = string.Format("Проверка файла №{0} | Всего файлов: {1}", gameFilesHashes.Count, gameFilesHashes.Count);
        if (pbSecondary)
            pbSecondary.val = 0f;
        pbPrimary.val = 1f;
        TaskbarProgress(1f);
        // One frame lets the full bar render before the game starts.
        yield return null;

        StatusMessage("Все файлы в норме, запускаю игру.", EStatus.Success);
        LaunchGame();
    }

    /// <summary>
    /// The finally block clears the running flag even when hashing throws or the thread is aborted
    /// by StopIntegritySequence, so the polling loop always ends.
    /// </summary>
    private void ThreadTestGameIntegrity()
    {
        try
        {
            gameHashTestPassed = TestFilesIntegrity(fullPathGameFolderFull, fullPathGameHashListFile, gameFilesHashes, () => gameFilesTested++);
        }
        finally
        {
            gameHashTestRunning = false;
        }
    }

    /// <summary>
    /// Проверка файлов по списку хешей (строки "sha256  путь", как у sha256sum): true, если все файлы есть и совпадают.
    /// </summary>
    private static bool TestFilesIntegrity(string folder, string listFile, Dictionary<string, string> hashes, Action onFileTested)
    {
        // A missing or unreadable list returns false, which the callers treat the same as a failed
        // file.
        try
        {
            foreach (var line in File.ReadAllLines(listFile))
            {
                // Splits only at the first space. For "ab12  data/x.bin" the parts are "ab12" and
                // " data/x.bin", and TrimStart then removes the extra space or a binary-mode
                // asterisk, leaving "data/x.bin".
                var parts = line.Split(new[] { ' ' }, 2);
                // Lines without a space are skipped. A path listed twice keeps the hash of its
                // last line.
                if (parts.Length == 2)
                    hashes[parts[1].TrimStart(' ', '*')] = parts[0];
            }
        }
        catch
        {
            return false;
        }

        // If the list yields no entries, the loop below never runs and the result is a pass.
        var passed = true;
        // A mismatch does not stop the loop: every listed file is hashed, so the progress counter
        // always reaches the total.
        foreach (var entry in hashes)
        {
            // The list uses forward slashes, which are converted to the platform separator before
            // joining with the folder.
            var path = Path.Combine(folder, entry.Key.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var stream = File.OpenRead(path))
                {
                    // BitConverter gives uppercase hex pairs joined by dashes. After removing the
                    // dashes, the case-insensitive comparison matches lowercase list entries.
                    var hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
                    if (!string.Equals(hash, entry.Value, StringComparison.OrdinalIgnoreCase))
                        passed = false;
                }
            }
            catch
            {
                // A missing, locked or unreadable file counts as a mismatch.
                passed = false;
            }
            // Called after every file, whether it passed or not, so the counter tracks files
            // hashed, not files passed.
            onFileTested();
        }
        return passed;
    }

    /// <summary>
    /// ControlledExiting makes WantsToQuit refuse further quit requests while this runs. The
    /// polling coroutine is stopped first so it cannot go on to RequestRepair or LaunchGame once
    /// the worker is aborted.
    /// </summary>
    private void StopIntegrityCheckAndExit()
    {
        mode = EMode.ControlledExiting;
        if (coGameIntegrityCheck != null)
            StopCoroutine(coGameIntegrityCheck);
        if (coStopGameIntegrity != null)
            StopCoroutine(coStopGameIntegrity);
        coStopGameIntegrity = StartCoroutine(StopIntegritySequence());
    }

    /// <summary>
    /// The first yield lets the cancel message render before the thread is aborted. Mode Exiting is
    /// set before Quit so WantsToQuit then returns true.
    /// </summary>
    IEnumerator StopIntegritySequence()
    {
        txtProgressText1.text = StringDecoder.amx(1200100324);
        txtProgressText2.text = string.Empty;
        StatusMessage("Завершение процесса...", EStatus.Default);
        yield return null;

        // The abort raises an exception inside the worker, whose finally block still clears
        // gameHashTestRunning.
        if (threadGameHash != null)
            threadGameHash.Abort();
        mode = EMode.Exiting;
        yield return null;

        Application.Quit();
    }

    /// <summary>
    /// Hub reached after install, patch, repair or a successful game extraction. It reloads the
    /// game settings and compares the version with the server's latest. An older version fetches a
    /// patch config, otherwise an integrity check leads to launching. Because a finished patch
    /// calls this again, patching repeats as long as the re-read version stays lower.
    /// </summary>
    void StatusGameVersionCheckPersonalRelease()
    {
        StatusMessage(StringDecoder.amx(1200110267), EStatus.Default);
        if (SettingsGame.Init())
        {
            /// Сравниваем версию сохраненную в файле конфигурации с актуальной версией на сервере
            if (SettingsGame.current.version < WebVersionConfig.current.versionGameLatest)
            {
                txtVersionGame.text = string.Format("Текущая версия игры {0}", SettingsGame.current.version);
                Debug.Log(string.Format("Версия, сохраненная в файле конфигурации {0} ниже, чем последняя версия игры на сервере {1} !",
                    SettingsGame.current.version,
                    WebVersionConfig.current.versionGameLatest));

                StartPatchConfigDownload();
                return;
            }

            txtVersionGame.text = string.Format("Текущая версия игры {0}", SettingsGame.current.version);
            StartGameIntegrityCheck();
            return;
        }

        ShowReinstallOffer();
    }

    /// <summary>
    /// Started without a handle, so it cannot be cancelled through a field.
    /// </summary>
    private void WaitForGameExitAndRetry(GameWaitReason reason)
    {
        StartCoroutine(GameRetrySequence(reason));
    }

    /// <summary>
    /// If the game is not running at the first check, the retry call happens at once without any
    /// waiting UI.
    /// </summary>
    IEnumerator GameRetrySequence(GameWaitReason reason)
    {
        if (GameExecutableIsRunning())
        {
            Window.Taskbar.UpdateProgressValue(1f);
            Window.Taskbar.SetProgressColor(Window.TaskbarColor.Yellow);
            pbPrimary.val = 1f;
            pbPrimary.Mode = ProgressBar.EMode.ProgressUnknown;
            switch (reason)
            {
                case GameWaitReason.RepairKit:
                    StatusMessage(StringDecoder.amx(1200107024), EStatus.Attention);
                    break;
                case GameWaitReason.Patch:
                    StatusMessage(StringDecoder.amx(1200107483), EStatus.Attention);
                    break;
            }
            txtProgressText1.text = StringDecoder.amx(1200107363);
            txtProgressText2.text = string.Empty;

            // Polls every half second. The retry targets check again, so a game restarted in
            // between starts a new wait.
            while (GameExecutableIsRunning())
                yield return new WaitForSeconds(0.5f);
        }

        // Both targets start with their own running-game check before doing any work.
        switch (reason)
        {
            case GameWaitReason.RepairKit:
                RequestRepair();
                break;
            case GameWaitReason.Patch:
                PrepareGameDownloadUpdateingPatch();
                break;
        }
    }

    /// <summary>
    /// Three outcomes, in order: wait for a running game to close, fetch one repair kit, or offer
    /// reinstalling once a repair was already tried in this process.
    /// </summary>
    private void RequestRepair()
    {
        if (GameExecutableIsRunning())
        {
            WaitForGameExitAndRetry(GameWaitReason.RepairKit);
            return;
        }
        // Only the first failure in this process fetches a repair kit. A second one, after
        // repairAttempted was set, falls through to the reinstall offer.
        if (!repairAttempted)
        {
            StartRepairKitConfigDownload();
            return;
        }
        ShowReinstallOffer();
    }

    /// <summary>
    /// Ends the automatic flow. appState becomes Default, so WantsToQuit allows closing, and only
    /// the reinstall button stays as a way forward.
    /// </summary>
    private void ShowReinstallOffer()
    {
        StatusMessage("Невозможно загрузить список последних версий игры. Попробуйте проверить наличие интернет соединения и запустить обновление еще раз.", EStatus.Error);
        Window.Taskbar.UpdateProgressValue(1f);
        Window.Taskbar.SetProgressColor(Window.TaskbarColor.Red);
        pbPrimary.val = 1f;
        if (pbSecondary)
            pbSecondary.val = 1f;
        txtProgressText1.text = "Скачивание завершилось с ошибкой.";
        txtProgressText2.text = "Попробуйте нажать \"Переустановить\" еще раз.";
        appState = OperationStep.Default;
        goReinstallGame.SetActive(true);
        ProgressGUIHide();
    }

    /// <summary>
    /// The flag is set before the download, so any later failure on the repair path leads the next
    /// RequestRepair to the reinstall offer.
    /// </summary>
    private void StartRepairKitConfigDownload()
    {
        repairAttempted = true;
        PrepareRepairKitConfigDownloader();
    }

    /// <summary>
    /// Only opens the modal window; the reinstall itself is done by DoReinstallGame.
    /// </summary>
    public void ReinstallGame()
    {
        ModalWindowShow();
    }

    /// <summary>
    /// Restores the progress UI that ShowReinstallOffer hid, then installs from the stored archive
    /// if possible, or else from a full download.
    /// </summary>
    public void DoReinstallGame()
    {
        ProgressGUIShow();
        ModalWindowHide();
        goReinstallGame.SetActive(false);

        // The stored archive is reused when its byte length equals filesizeGameFull. Only the size
        // is compared here, so no download is needed when a previous one completed.
        var isExistingGameArchive = false;
        StatusMessage(StringDecoder.amx(1200110510), EStatus.Default);
        /// Проверяем, не скачали ли мы целиком архив с игрой с предыдущего раза
        if (File.Exists(fullPathGameArchive) && new FileInfo(fullPathGameArchive).Length == WebVersionConfig.current.filesizeGameFull)
            isExistingGameArchive = true;

        if (isExistingGameArchive)
        {
            ExtractGameArchive(fullPathGameArchive, fullPathGameFolderFull);
            return;
        }

        PrepareGameDownloadFull();
    }

    private void StartPatchConfigDownload()
    {
        Debug.Log(string.Format(StringDecoder.amx(1200110476), SettingsGame.current.version, WebVersionConfig.current.versionGameLatest));
        PreparePatchConfigDownloader();
    }

    /// <summary>
    /// Starts the game in its own folder with a fixed argument, then waits for its window and
    /// closes the launcher.
    /// </summary>
    private void LaunchGame()
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
        {
            WorkingDirectory = fullPathGameFolderFull,
            FileName = fullPathGameFull,
            Arguments = StringDecoder.amx(1200110463)
        });
        StatusMessage(StringDecoder.amx(1200110410), EStatus.Success);
        // The window title and executable name are the same pair GameExecutableIsRunning counts.
        WaitUntilWindowAppearsAndExit(StringDecoder.amx(1200110374), StringDecoder.amx(1200106204), StringDecoder.amx(1200110388));
    }

    /// <summary>
    /// Starts the copy in the folder held by fullPathLauncherFolderOld, just refreshed by
    /// CopyLauncherUpdateToContent, then closes this update copy once that window appears.
    /// </summary>
    private void StartContentLauncher()
    {
        // The working directory is set to the copy's own folder, so it resolves its files there
        // and not in the update folder.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(fullPathLauncherOld) { WorkingDirectory = fullPathLauncherFolderOld });
        StatusMessage(StringDecoder.amx(1200110365), EStatus.Default);
        WaitUntilWindowAppearsAndExit(StringDecoder.amx(1200106604), StringDecoder.amx(1200106996), StringDecoder.amx(1200109809));
    }

    /// <summary>
    /// Hands over to the freshly extracted update copy. That copy waits in LauncherWindowWaiter
    /// until this process's window is gone, so this process quits once the new window appears.
    /// </summary>
    private void StartUpdatedLauncher()
    {
        System.Diagnostics.Process.Start(fullPathLauncherUpdate);
        StatusMessage(StringDecoder.amx(1200110365), EStatus.Default);
        WaitUntilWindowAppearsAndExit(StringDecoder.amx(1200100652), StringDecoder.amx(1200106996), StringDecoder.amx(1200109731));
    }

    /// <summary>
    /// Keeps waiting while even one window with the given title and executable name exists,
    /// checking every half second.
    /// </summary>
    IEnumerator LauncherWindowWaiter()
    {
        // Ждём, пока открыто окно старого лаунчера
        while (IsWindowOpen(StringDecoder.amx(1200106604), StringDecoder.amx(1200106996), 0))
        {
            txtProgressText1.text = StringDecoder.amx(1200107348);
            yield return new WaitForSeconds(0.5f);
        }
    }

    /// <summary>
    /// Waits while at least two windows with the updated-launcher title exist, checking every half
    /// second. LauncherExtractionSequence runs this before deleting the update folder.
    /// </summary>
    IEnumerator UpdatedLauncherWindowWaiter()
    {
        while (IsUpdatedLauncherRunning())
        {
            txtProgressText1.text = StringDecoder.amx(1200107348);
            yield return new WaitForSeconds(0.5f);
        }
    }

    /// <summary>
    /// The window is frameless, so a press that hits no UI element starts dragging the window and
    /// the release ends the drag.
    /// </summary>
    private void Update()
    {
        // The raycast against all UI elements at the cursor tells a click on empty background from
        // a click on a control.
        if (Input.GetKeyDown(KeyCode.Mouse0))
        {
            PointerEventData pointerData = new PointerEventData(EventSystem.current);
            pointerData.position = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
            List<RaycastResult> results = new List<RaycastResult>();
            EventSystem.current.RaycastAll(pointerData, results);
            if (results.Count == 0)
                Window.GrabStart();
        }
        if (Input.GetKeyUp(KeyCode.Mouse0))
            Window.GrabEnd();

        // Rotates the spinner by 100 degrees per second about the negative Z axis, scaled by frame
        // time, so the speed does not depend on frame rate.
        if (tTestProgressAnimation)
            tTestProgressAnimation.localRotation = tTestProgressAnimation.localRotation * Quaternion.Euler(Vector3.back * Time.deltaTime * 100f);
    }

    /// <summary>
    /// Проверяет, открыто ли больше strictness окон с указанным заголовком.
    /// </summary>
    private bool IsWindowOpen(string windowTitle, int strictness)
    {
        // Exact, case-sensitive title comparison. The result is true when the count exceeds
        // strictness, so 0 means at least one window and 1 means at least two.
        var numberOfFoundedWindows = 0;
        foreach (var _res in OpenWindowGetter.GetOpenWindows())
        {
            if (_res.Value.Item1 == windowTitle)
                numberOfFoundedWindows++;
        }
        return numberOfFoundedWindows > strictness;
    }

    /// <summary>
    /// Проверяет, открыто ли больше strictness окон с указанным заголовком и исполняемым файлом.
    /// </summary>
    private bool IsWindowOpen(string windowTitle, string filename, int strictness)
    {
        // Also requires the executable file name of the window's owner to match. Only the file
        // name is compared, so copies of one executable in different folders all count.
        var numberOfFoundedWindows = 0;
        foreach (var _res in OpenWindowGetter.GetOpenWindows())
        {
            var _content = _res.Value;
            if (_content.Item1 == windowTitle && Path.GetFileName(_content.Item2) == filename)
                numberOfFoundedWindows++;
        }
        return numberOfFoundedWindows > strictness;
    }

    /// <summary>
    /// Strictness 1 needs at least two matching windows before another launcher counts as running.
    /// </summary>
    private bool IsLauncherRunning()
    {
        return IsWindowOpen(StringDecoder.amx(1200106604), StringDecoder.amx(1200106996), 1);
    }

    /// <summary>
    /// Used by UpdatedLauncherWindowWaiter with the title that LauncherUpdateSequence sets.
    /// </summary>
    private bool IsUpdatedLauncherRunning()
    {
        return IsWindowOpen(StringDecoder.amx(1200100652), StringDecoder.amx(1200106996), 1);
    }

    /// <summary>
    /// Strictness 0: any single game window counts as the game running.
    /// </summary>
    protected bool GameExecutableIsRunning()
    {
        return IsWindowOpen(StringDecoder.amx(1200110374), StringDecoder.amx(1200106204), 0);
    }

    /// <summary>
    /// Throttles taskbar updates. After 0.500 was pushed, 0.503 is skipped and 0.506 is sent. Each
    /// push also sets the green colour, replacing any yellow or loading colour set before.
    /// </summary>
    public static void TaskbarProgress(float _value, bool forceUpdate)
    {
        if (forceUpdate || Mathf.Abs(_value - lastTaskbarProgressValue) > 0.005f)
        {
            Window.Taskbar.SetProgressColor(Window.TaskbarColor.Green);
            Window.Taskbar.UpdateProgressValue(_value);
            lastTaskbarProgressValue = _value;
        }
    }

    /// <summary>
    /// Throttled form used by progress handlers that fire often.
    /// </summary>
    public static void TaskbarProgress(float _value)
    {
        TaskbarProgress(_value, false);
    }

    /// <summary>
    /// Сообщение о статусе программы.
    /// </summary>
    /// <param name="message">Сообщение, отображаемое в строке состояния.</param>
    public void StatusMessage(string message, EStatus status = EStatus.Default)
    {
        // Stored so WantsToQuit can base its decision on the latest message's status.
        this.status = status;
        txtStatus.text = message;
        // Attention and Error messages flash the window until it has focus, so problems are seen
        // while the launcher is in the background.
        switch (status)
        {
            case EStatus.Default:
                break;
            case EStatus.Success:
                break;
            default:
                Window.FlashUntilFocus(5);
                break;
        }

        // Exactly one icon is active for Attention, Error and Success, and none for Default. Error
        // also turns the taskbar progress red.
        switch (status)
        {
            case EStatus.Default:
                imgIconError.gameObject.SetActive(false);
                imgIconAttention.gameObject.SetActive(false);
                imgIconSuccess.gameObject.SetActive(false);
                break;
            case EStatus.Attention:
                imgIconError.gameObject.SetActive(false);
                imgIconAttention.gameObject.SetActive(true);
                imgIconSuccess.gameObject.SetActive(false);
                break;
            case EStatus.Error:
                imgIconError.gameObject.SetActive(true);
                imgIconAttention.gameObject.SetActive(false);
                imgIconSuccess.gameObject.SetActive(false);
                Window.Taskbar.SetProgressColor(Window.TaskbarColor.Red);
                break;
            case EStatus.Success:
                imgIconError.gameObject.SetActive(false);
                imgIconAttention.gameObject.SetActive(false);
                imgIconSuccess.gameObject.SetActive(true);
                break;
        }
    }

    /// <summary>
    /// Goes through WantsToQuit like any other quit, so during a running step the close may be
    /// turned into a controlled stop.
    /// </summary>
    public void ExitProgram()
    {
        Application.Quit();
    }

    /// <summary>
    /// Задержка перед принудительным закрытием приложения.
    /// </summary>
    public void DelayedExit(string message)
    {
        // Exiting is set before the countdown, so a close requested during it passes WantsToQuit.
        mode = EMode.Exiting;
        if (delExit != null)
            StopCoroutine(delExit);
        delExit = StartCoroutine(DelayedExitSequence(message));
    }

    /// <summary>
    /// i runs 3, 2, 1, 0: the text shows "3 ..." down to "0 ...", the taskbar shows 0, 1/3, 2/3 and
    /// 1, and four one-second waits pass before quitting.
    /// </summary>
    IEnumerator DelayedExitSequence(string message)
    {
        txtProgressText1.text = message;
        Window.Taskbar.ResetProgress();
        // The same countdown shape is used by WindowWaitSequence.
        for (int i = 3; i >= 0; i--)
        {
            Window.Taskbar.UpdateProgressValue((3 - i) / 3f);
            txtProgressText2.text = string.Format("{0} ...", i);
            yield return new WaitForSeconds(1f);
        }
        Application.Quit();
    }

    /// <summary>
    /// Ожидание появления окна запущенной программы и закрытие приложения.
    /// </summary>
    public void WaitUntilWindowAppearsAndExit(string windowName, string filename, string comment)
    {
        // Exiting is set first, so the Quit at the end of the wait is not blocked by WantsToQuit.
        mode = EMode.Exiting;
        if (coWaitWindow != null)
            StopCoroutine(coWaitWindow);
        coWaitWindow = StartCoroutine(WindowWaitSequence(windowName, filename, comment));
    }

    /// <summary>
    /// Quits as soon as the target window is seen, or after at most four one-second ticks if it
    /// never appears.
    /// </summary>
    IEnumerator WindowWaitSequence(string windowName, string filename, string comment)
    {
        txtProgressText1.text = comment;
        Window.Taskbar.ResetProgress();
        for (int i = 3; i >= 0; i--)
        {
            // Strictness 0: one window with this title and executable name is enough to stop
            // waiting.
            if (IsWindowOpen(windowName, filename, 0))
                break;
            Window.Taskbar.UpdateProgressValue((3 - i) / 3f);
            txtProgressText2.text = string.Format("{0} ...", i);
            yield return new WaitForSeconds(1f);
        }
        Application.Quit();
    }

    /// <summary>
    /// Reached from WantsToQuit during launcher or full-game extraction. ControlledExiting blocks
    /// further quits until the cleanup below is done.
    /// </summary>
    public void StopUnpackingAndExit()
    {
        mode = EMode.ControlledExiting;
        if (coStopUnpacking != null)
            StopCoroutine(coStopUnpacking);
        coStopUnpacking = StartCoroutine(StopUnpackingSequence());
    }

    /// <summary>
    /// Stops the extractor, removes its archive and the partly filled target folder, then quits.
    /// </summary>
    IEnumerator StopUnpackingSequence()
    {
        txtProgressText1.text = "Отмена разархивации.";
        txtProgressText2.text = string.Empty;
        StatusMessage("Завершение процесса...", EStatus.Default);
        // Stopping first releases the archive, so the deletion attempts below can succeed.
        sevenZExtractor.Stop();

        // Up to ten deletion attempts, one second apart, numbered 1 to 10 in the status line. If
        // all fail, an error is shown and the exit continues anyway.
        if (File.Exists(sevenZExtractor.FilenameArchive))
        {
            var _success = false;
            var _counter = 0;
            var _maxCounter = 10;
            while (!_success && _counter < _maxCounter)
            {
                try
                {
                    File.Delete(sevenZExtractor.FilenameArchive);
                    _success = true;
                }
                catch
                {
                }
                if (_success) break;
                _counter++;
                StatusMessage(string.Format("Попытка удаления файла архива, попытка № {0} из {1}", _counter, _maxCounter), EStatus.Error);
                yield return new WaitForSeconds(1f);
            }
            if (!_success)
                StatusMessage(StringDecoder.amx(1200099565), EStatus.Error);
        }

        // The target folder is removed whether or not the archive could be deleted, so no
        // half-extracted files remain.
        sevenZExtractor.DeleteExtractToFolder();

        mode = EMode.Exiting;
        yield return null;
        Application.Quit();
    }

    /// <summary>
    /// Reached from WantsToQuit during applyingPatch. ControlledExiting blocks further quits until
    /// the patcher is told to stop.
    /// </summary>
    public void StopApplyingPatchAndExit()
    {
        mode = EMode.ControlledExiting;
        if (coStopPatching != null)
            StopCoroutine(coStopPatching);
        coStopPatching = StartCoroutine(StopPatchingSequence());
    }

    /// <summary>
    /// Stops the patcher without waiting for a confirmed state, then quits after one frame.
    /// </summary>
    IEnumerator StopPatchingSequence()
    {
        txtProgressText1.text = "Отмена применения патча.";
        txtProgressText2.text = string.Empty;
        StatusMessage("Завершение процесса...", EStatus.Default);
        patcherHelper.Stop();

        mode = EMode.Exiting;
        yield return null;
        Application.Quit();
    }

    /// <summary>
    /// Hides the play and pause buttons first, so the download cannot be resumed while it is being
    /// cancelled.
    /// </summary>
    public void StopDownloadingAndExit()
    {
        mode = EMode.ControlledExiting;
        progressControls.Hide();
        if (coCloseApp != null)
            StopCoroutine(coCloseApp);
        coCloseApp = StartCoroutine(StopDownloadingSequence());
    }

    IEnumerator StopDownloadingSequence()
    {
        txtProgressText1.text = "Отмена скачивания и выход.";
        txtProgressText2.text = string.Empty;
        StatusMessage("Завершение процесса...", EStatus.Default);
        // Reset asks the downloader to stop. The loop below waits, in half-second steps, until it
        // reports its Default state before the app quits.
        currentDownloader.Reset();

        while (currentDownloader.GetState() != HttpDownloader.DownloadState.Default)
            yield return new WaitForSeconds(0.5f);

        mode = EMode.Exiting;
        yield return null;
        Application.Quit();
    }

    /// <summary>
    /// Stops the running hash and deletes the file being hashed, with up to five attempts one
    /// second apart, then quits.
    /// </summary>
    IEnumerator StopValidatingSequence()
    {
        txtProgressText1.text = "Отмена проверки целостности файлов и выход.";
        txtProgressText2.text = string.Empty;
        StatusMessage("Завершение процесса...", EStatus.Default);
        if (fileHasher != null)
            fileHasher.Stop();

        if (File.Exists(fileHasher.GetPath()))
        {
            var _success = false;
            var _counter = 0;
            var _maxCounter = 5;
            while (!_success && _counter < _maxCounter)
            {
                try
                {
                    File.Delete(fileHasher.GetPath());
                    _success = true;
                }
                catch
                {
                }
                if (_success) break;
                _counter++;
                yield return new WaitForSeconds(1f);
            }
        }

        mode = EMode.Exiting;
        yield return null;
        Application.Quit();
    }

    /// <summary>
    /// Reached from WantsToQuit during the checksum steps. Hides the controls and blocks further
    /// quits until StopValidatingSequence finishes.
    /// </summary>
    public void StopValidatingAndExit()
    {
        mode = EMode.ControlledExiting;
        progressControls.Hide();
        if (coStopValidating != null)
            StopCoroutine(coStopValidating);
        coStopValidating = StartCoroutine(StopValidatingSequence());
    }

    /// <summary>
    /// Restarts the status demo, stopping a previous run first.
    /// </summary>
    public void StartTestCoroutine()
    {
        if (coStartTestCoroutine != null)
            StopCoroutine(coStartTestCoroutine);
        coStartTestCoroutine = StartCoroutine(TestProgressSequence());
    }

    /// <summary>
    /// Cycles Default, Attention and Error messages every half second without end, showing each
    /// icon state in turn.
    /// </summary>
    IEnumerator TestProgressSequence()
    {
        while (true)
        {
            StatusMessage("Выполнение проверки набора файлов игры.", EStatus.Default);
            yield return new WaitForSeconds(0.5f);
            StatusMessage("Обнаружены файлы с неправильной контрольной суммой.", EStatus.Attention);
            yield return new WaitForSeconds(0.5f);
            StatusMessage("Восстановление файлов.", EStatus.Error);
            yield return new WaitForSeconds(0.5f);
        }
    }

    /// <summary>
    /// Shared status handler for every HttpDownloader. It draws connection state, progress and
    /// errors, and picks the status wording from appState.
    /// </summary>
    private void DownloadFiles_CoroutineUpdatedInData(HttpDownloader downloader, HttpDownloader.DownloadEvent downloadEvent)
    {
        var barValue = 0f;
        float barValueChanged;
        float _progress = 0f;
        barValueChanged = 0f;
        // A fraction is computed only when the total size is known. Example: 25 MB of 100 MB gives
        // 0.25 and 25 percent. Otherwise the bars get 0.
        if (downloader.HasTotalSize())
        {
            barValue = (float)downloader.GetProgressBytes() / downloader.GetTotalBytes();
            _progress = barValue * 100;
            barValueChanged = (float)downloader.GetProgressBytes() / downloader.GetTotalBytes();
        }
        switch (downloadEvent)
        {
            case HttpDownloader.DownloadEvent.Started:
                pbPrimary.Mode = ProgressBar.EMode.ProgressUnknown;
                // A retry count of -1 is shown as a new connection. Any other value is shown
                // against a fixed 5, which is text only.
                if (downloader.GetRetryCount() == -1)
                {
                    txtProgressText1.text = "Новое подключение ...";
                    Window.Taskbar.SetProgressColor(Window.TaskbarColor.Green);
                }
                else
                {
                    txtProgressText1.text = string.Format("Попытка переподключения {0} / {1}", downloader.GetRetryCount(), 5);
                    Window.Taskbar.SetProgressColor(Window.TaskbarColor.Yellow);
                }
                // Only the large downloads get a status line. The version and config downloads
                // keep the current message.
                switch (appState)
                {
                    case OperationStep.downloadingLauncherUpdate:
                        StatusMessage("Загрузка обновления лаунчера...", EStatus.Default);
                        break;
                    case OperationStep.downloadingFullGame:
                        StatusMessage("Загрузка полной копии игры...", EStatus.Default);
                        break;
                    case OperationStep.downloadingPatch:
                        StatusMessage("Загрузка файлов обновления...", EStatus.Default);
                        break;
                    case OperationStep.downloadingRepairKit:
                        StatusMessage("Загрузка восстановителя...", EStatus.Default);
                        break;
                }
                break;

            // The 5 seconds and the 5 tries in this text are display values only.
            case HttpDownloader.DownloadEvent.RestartAfterError:
                txtProgressText1.text = string.Format("Ошибка подключения, повторная попытка подключиться через {0}(с) {1}/{2}", 5f, downloader.GetRetryCount(), 5);
                break;

            // The text is assembled from the percentage and both sizes, formatted by
            // FileOperations.FormatSize.
            case HttpDownloader.DownloadEvent.DownloadProgress:
                txtProgressText1.text = @"Прогресс закачки: " + downloader.GetSpeedText();

                txtProgressText2.text = StringDecoder.amx(1200109951) + _progress.ToString(StringDecoder.amx(1200109905)) + StringDecoder.amx(1200109912)
                    + FileOperations.FormatSize(downloader.GetProgressBytes()) + StringDecoder.amx(1200109858)
                    + FileOperations.FormatSize(downloader.GetTotalBytes()) + StringDecoder.amx(1200098300);
                // Throttled, so frequent progress events do not flood the taskbar.
                TaskbarProgress(barValue);
                if (pbSecondary)
                    pbSecondary.val = barValue;
                pbPrimary.val = barValue;
                break;

            // Every error offers the play button. OnPlayClicked then calls Start again on
            // currentDownloader for the four large downloads.
            case HttpDownloader.DownloadEvent.Error:
                Window.Taskbar.SetProgressColor(Window.TaskbarColor.Red);
                progressControls.ShowPlay();
                switch (downloader.GetError())
                {
                    case HttpDownloader.DownloadErrorKind.ConnectionError:
                        txtProgressText1.text = @"Не могу создать соединение.";
                        pbPrimary.Mode = ProgressBar.EMode.Paused;
                        Window.Taskbar.SetProgressColor(Window.TaskbarColor.Yellow);
                        StatusMessage("Попробуйте проверить наличие интернет соединения, и попробывать продолжить загрузку.", EStatus.Attention);
                        break;
                    case HttpDownloader.DownloadErrorKind.HttpError:
                        txtProgressText1.text = @"Запрашиваемый файл не был найден на сервере.";
                        StatusMessage("Попробуйте проверить наличие интернет соединения, и попробывать продолжить загрузку.", EStatus.Attention);
                        break;
                    default:
                        txtProgressText1.text = @"Произошло непредвиденное событие.";
                        StatusMessage("Попробуйте проверить наличие интернет соединения, и попробывать продолжить загрузку.", EStatus.Attention);
                        break;
                }
                break;

            case HttpDownloader.DownloadEvent.Stopped:
                txtProgressText1.text = @"Процесс загрузки остановлен.";
                break;

            // Freezes the bar at the fraction reached and marks it paused until the download
            // resumes.
            case HttpDownloader.DownloadEvent.Paused:
                Window.Taskbar.SetProgressColor(Window.TaskbarColor.Yellow);
                txtProgressText1.text = @"Процесс загрузки приостановлен.";
                barValue = barValueChanged;
                pbPrimary.val = barValue;
                pbPrimary.Mode = ProgressBar.EMode.Paused;
                break;

            // Nothing to draw here: the OnCompleted handler subscribed in the Prepare method takes
            // over.
            case HttpDownloader.DownloadEvent.Success:
                break;

            default:
                txtProgressText1.text = string.Format("неизвестный случай, обратите внимание программиста на данное печатное сообщение {0}", downloadEvent);
                break;
        }
    }

    #region 7Z extraction

    /// <summary>
    /// Shared by the launcher, game and repair kit extractions. GetCompressedUpdateTypeString names
    /// the archive in messages from appState.
    /// </summary>
    private void SevenZExtractor_OnStatusUpdated(SevenZExtractor extractor, SevenZExtractor.EEventType statusBarEvent)
    {
        switch (statusBarEvent)
        {
            case SevenZExtractor.EEventType.Started:
                StatusMessage("Начало процесса разархивации..", EStatus.Default);
                txtProgressText1.text = "Начало процесса разархивации " + GetCompressedUpdateTypeString() + " ....";
                txtProgressText2.text = string.Empty;
                if (pbSecondary)
                    pbSecondary.val = 0f;
                pbPrimary.val = 0f;
                Window.Taskbar.SetProgress(0);
                break;
            case SevenZExtractor.EEventType.ExtractionProgressBytes:
                // The fraction is bytes processed over bytes to process. The written size is
                // estimated from it: with 800 MB total written at 0.5, the text shows 400 MB of
                // 800 MB.
                pbPrimary.val = (float)extractor.BytesProcessed / extractor.BytesProcessedTotal;
                txtProgressText2.text = StringDecoder.amx(1200109463)
                    + FileOperations.FormatSize(extractor.BytesWrittenTotal * pbPrimary.val) + StringDecoder.amx(1200109858)
                    + FileOperations.FormatSize(extractor.BytesWrittenTotal);
                TaskbarProgress(pbPrimary.val);
                break;
            case SevenZExtractor.EEventType.Error:
                Window.Taskbar.SetProgressColor(Window.TaskbarColor.Red);
                StatusMessage(string.Format("Ошибка во время распаковки {0} ....Код ошибки [{1}]",
                    GetCompressedUpdateTypeString(), extractor.ErrorType), EStatus.Error);
                break;

            case SevenZExtractor.EEventType.Success:
                Window.Taskbar.UpdateProgressValue(1);
                break;

            // Cancelled only updates the status line and the taskbar colour; the cleanup is done
            // by StopUnpackingSequence.
            case SevenZExtractor.EEventType.Cancelled:
                StatusMessage("Завершение процесса...", EStatus.Default);
                Window.Taskbar.SetProgressColor(Window.TaskbarColor.Loading);
                break;

            case SevenZExtractor.EEventType.Stopped:
                pbPrimary.val = 0f;
                Window.Taskbar.ResetProgress();
                StatusMessage("Распаковка " + GetCompressedUpdateTypeString() + " не начиналась ....", EStatus.Default);
                break;

            case SevenZExtractor.EEventType.ExtractionProgressBytesRead:
                break;

            case SevenZExtractor.EEventType.ExtractionProgressBytesWritten:
                break;

            case SevenZExtractor.EEventType.ExtractionProgressFiles:
                break;

            default:
                txtStatus.text = string.Format("Неизвестное действие во время процесса распаковки {0}", statusBarEvent);
                break;
        }
    }

    /// <summary>
    /// Offers the play button, which in an extracting step calls Start again on the same extractor.
    /// </summary>
    private void SevenZExtractor_OnExtractionError(SevenZExtractor extractor, SevenZExtractor.EErrorType errorType)
    {
        progressControls.ShowPlay();
    }

    #endregion

    /// <summary>
    /// Копирует распакованное обновление лаунчера в папку лаунчера.
    /// </summary>
    private bool CopyLauncherUpdateToContent()
    {
        // Deletes the folder in fullPathLauncherFolderOld and copies the whole update folder in
        // its place. Any exception returns false, so LauncherUpdateSequence can retry. A failure
        // after the deletion leaves that folder missing or partly filled until a later try
        // succeeds.
        try
        {
            DeleteLauncherContentFolder();
            FileOperations.CopyDirectory(fullPathLauncherFolderUpdate, fullPathLauncherFolderOld, true);
        }
        catch
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// A normal recursive delete comes first. FileOperations.ForceDeleteDirectory is the fallback,
    /// and its exceptions reach the caller.
    /// </summary>
    private void DeleteLauncherContentFolder()
    {
        if (Directory.Exists(fullPathLauncherFolderOld))
        {
            try
            {
                Directory.Delete(fullPathLauncherFolderOld, true);
            }
            catch
            {
                FileOperations.ForceDeleteDirectory(fullPathLauncherFolderOld);
            }
        }
    }

    /// <summary>
    /// Удаляет папки и файлы, оставшиеся от предыдущих обновлений.
    /// </summary>
    private void DeleteFolderForFilesForPatchingAndUpdate()
    {
        // Each leftover is handled on its own: folders fall back to a forced delete, and file
        // deletions ignore errors. An exception from a forced delete leaves this method, and
        // StartupSequence's catch then skips the remaining cleanup.
        if (Directory.Exists(fullPathLauncherUpdateArchiveFolderPatched))
        {
            try
            {
                Directory.Delete(fullPathLauncherUpdateArchiveFolderPatched, true);
            }
            catch
            {
                FileOperations.ForceDeleteDirectory(fullPathLauncherUpdateArchiveFolderPatched);
            }
        }

        if (Directory.Exists(fullPathLauncherUpdateArchiveFolderOld))
        {
            try
            {
                Directory.Delete(fullPathLauncherUpdateArchiveFolderOld, true);
            }
            catch
            {
                FileOperations.ForceDeleteDirectory(fullPathLauncherUpdateArchiveFolderOld);
            }
        }

        // A locked or undeletable file is left in place without an error.
        if (File.Exists(fullPathLauncherUpdateArchive))
        {
            try
            {
                File.Delete(fullPathLauncherUpdateArchive);
            }
            catch
            {
            }
        }
        if (File.Exists(fullPathLauncherLeftoverFile))
        {
            try
            {
                File.Delete(fullPathLauncherLeftoverFile);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// A completed self-update leaves the update folder behind. The next normal start in the
    /// refreshed copy removes it here.
    /// </summary>
    private void DeleteLauncherUpdateFolder()
    {
        if (Directory.Exists(fullPathLauncherFolderUpdate))
        {
            try
            {
                Directory.Delete(fullPathLauncherFolderUpdate, true);
            }
            catch
            {
                FileOperations.ForceDeleteDirectory(fullPathLauncherFolderUpdate);
            }
        }
    }

    /// <summary>
    /// A parsed version config moves on to the launcher integrity check. A parse failure is only
    /// logged, and appState stays downloadingWebVersion, in which closing is allowed.
    /// </summary>
    private void OnWebVersionDownloaded(HttpDownloader downloader)
    {
        txtProgressText1.text = StringDecoder.amx(1200109312);
        if (WebVersionConfig.Init(downloader.GetText()))
        {
            StartLauncherIntegrityCheck();
            return;
        }
        Debug.Log(StringDecoder.amx(1200108768));
    }

    /// <summary>
    /// Runs only after the launcher's own files passed their hash check. A lower local version
    /// downloads the full launcher, otherwise the flow moves on to the game.
    /// </summary>
    private void CheckLauncherVersion()
    {
        if (SettingsLauncher.current.version < WebVersionConfig.current.versionLauncherLatest)
        {
            Debug.Log(string.Format(StringDecoder.amx(1200108741), SettingsLauncher.current.version, WebVersionConfig.current.versionLauncherLatest));
            PrepareLauncherDownloadNewVersion();
            return;
        }
        Debug.Log(StringDecoder.amx(1200106024));
        CheckGameInstallation();
    }

    /// <summary>
    /// A damaged launcher is replaced by downloading the full launcher, whatever its version number
    /// says.
    /// </summary>
    private void OnLauncherIntegrityFailed()
    {
        Debug.Log(StringDecoder.amx(1200108676));
        PrepareLauncherDownloadNewVersion();
    }

    private void StartLauncherIntegrityCheck()
    {
        if (coLauncherIntegrityCheck != null)
            StopCoroutine(coLauncherIntegrityCheck);
        coLauncherIntegrityCheck = StartCoroutine(LauncherIntegritySequence());
    }

    /// <summary>
    /// Same polling scheme as IntegrityCheckSequence, but over the launcher folder with the
    /// launcher hash list. A pass leads to CheckLauncherVersion, a failure to a fresh launcher
    /// download.
    /// </summary>
    IEnumerator LauncherIntegritySequence()
    {
        appState = OperationStep.checkingLauncherIntegrity;
        Debug.Log(StringDecoder.amx(1200100951));
        StatusMessage(StringDecoder.amx(1200100922), EStatus.Default);
        txtProgressText1.text = "Загрузка информации о последних версиях файлов для проверки целостности...";
        txtProgressText2.text = string.Empty;

        pbPrimary.val = 0f;
        if (pbSecondary)
            pbSecondary.val = 0f;

        launcherHashTestRunning = true;
        launcherHashTestPassed = false;
        launcherFilesTested = 0;
        launcherFilesHashes = new Dictionary<string, string>();

        threadLauncherHash = new Thread(new ThreadStart(ThreadTestLauncherIntegrity));
        threadLauncherHash.Start();

        while (launcherHashTestRunning)
        {
            if (launcherFilesHashes.Count > 0)
            {
                txtProgressText2.text = string.Format("Проверка файла №{0} | Всего файлов: {1}", launcherFilesTested, launcherFilesHashes.Count);
                if (pbSecondary)
                    pbSecondary.val = 0f;
                pbPrimary.val = (float)launcherFilesTested / launcherFilesHashes.Count;
                TaskbarProgress(pbPrimary.val);
            }
            yield return null;
        }

        if (!launcherHashTestPassed)
        {
            OnLauncherIntegrityFailed();
            yield break;
        }

        txtProgressText2.text = string.Format("Проверка файла №{0} | Всего файлов: {1}", launcherFilesHashes.Count, launcherFilesHashes.Count);
        if (pbSecondary)
            pbSecondary.val = 0f;
        pbPrimary.val = 1f;
        TaskbarProgress(1f);
        yield return null;

        StatusMessage(StringDecoder.amx(1200101351), EStatus.Default);
        CheckLauncherVersion();
    }

    /// <summary>
    /// As in ThreadTestGameIntegrity, the finally block clears the running flag even after an
    /// abort, so the polling loop always ends.
    /// </summary>
    private void ThreadTestLauncherIntegrity()
    {
        try
        {
            launcherHashTestPassed = TestFilesIntegrity(fullPathLauncher, fullPathLauncherHashListFile, launcherFilesHashes, () => launcherFilesTested++);
        }
        finally
        {
            launcherHashTestRunning = false;
        }
    }

    /// <summary>
    /// Reached from WantsToQuit during checkingLauncherIntegrity. The polling coroutine is stopped
    /// before the thread is aborted, so no follow-up step starts.
    /// </summary>
    public void StopCheckingLauncherIntegrityAndExit()
    {
        mode = EMode.ControlledExiting;
        if (coLauncherIntegrityCheck != null)
            StopCoroutine(coLauncherIntegrityCheck);
        if (coStopLauncherIntegrity != null)
            StopCoroutine(coStopLauncherIntegrity);
        coStopLauncherIntegrity = StartCoroutine(StopLauncherIntegritySequence());
    }

    /// <summary>
    /// Same order as StopIntegritySequence: show the message, abort the worker, set Exiting, then
    /// quit.
    /// </summary>
    IEnumerator StopLauncherIntegritySequence()
    {
        txtProgressText1.text = StringDecoder.amx(1200100316);
        txtProgressText2.text = string.Empty;
        StatusMessage("Завершение процесса...", EStatus.Default);
        yield return null;

        if (threadLauncherHash != null)
            threadLauncherHash.Abort();
        mode = EMode.Exiting;
        yield return null;

        Application.Quit();
    }

    /// <summary>
    /// Moves the finished download to a fixed file in fullPathLauncherFolder, replacing an earlier
    /// one, then hashes it.
    /// </summary>
    private void OnLauncherUpdateDownloaded(HttpDownloader downloader)
    {
        progressControls.Hide();
        txtProgressText1.text = "Проверка соединения с интернет.";
        Debug.Log(StringDecoder.amx(1200108889) + downloader.GetTempFilePath() + StringDecoder.amx(1200102879));
        // Any file left here by an earlier run is deleted first, so the move below has a free
        // target.
        string _filenameNew = fullPathLauncherFolder + StringDecoder.amx(1200108805);
        if (File.Exists(_filenameNew))
        {
            File.Delete(_filenameNew);
        }
        File.Move(downloader.GetTempFilePath(), _filenameNew);
        StatusMessage("Идет процесс обработки файла. Пожалуйста подождите.", EStatus.Default);
        // Set before hashing starts, because OnHashCalculated picks the launcher branch from
        // appState and WantsToQuit maps this step to StopValidatingAndExit.
        appState = OperationStep.calculatingChecksumLauncherUpdate;
        Window.Taskbar.SetProgressColor(Window.TaskbarColor.Loading);
        CalculateCheckSumSha256(_filenameNew);
    }

    /// <summary>
    /// A parsed patch config leads to the patch download. A parse failure is only logged and the
    /// flow stops here.
    /// </summary>
    private void OnPatchConfigDownloaded(HttpDownloader downloader)
    {
        txtProgressText1.text = StringDecoder.amx(1200108280);
        if (SettingsPatch.Init(downloader.GetText()))
        {
            Debug.Log(StringDecoder.amx(1200108280));
            PrepareGameDownloadUpdateingPatch();
            return;
        }
        Debug.Log(StringDecoder.amx(1200108249));
    }

    /// <summary>
    /// Parses into the same SettingsPatch object as the patch config, so
    /// PrepareGameDownloadRepairKit reads the repair kit's URL from it.
    /// </summary>
    private void OnRepairKitConfigDownloaded(HttpDownloader downloader)
    {
        txtProgressText1.text = StringDecoder.amx(1200108216);
        if (SettingsPatch.Init(downloader.GetText()))
        {
            Debug.Log(StringDecoder.amx(1200108216));
            PrepareGameDownloadRepairKit();
            return;
        }
        Debug.Log(StringDecoder.amx(1200108184));
    }

    /// <summary>
    /// Creates a new FileHasher for each file. The result comes back through OnHashCalculated,
    /// which uses appState to decide what the hash belongs to.
    /// </summary>
    private void CalculateCheckSumSha256(string _filenameNew)
    {
        fileHasher = new FileHasher(_filenameNew);
        fileHasher.OnHashCalculated += OnHashCalculated;
        fileHasher.Start();
    }

    /// <summary>
    /// Continues the step named by appState once a hash is ready. The launcher and full-game
    /// branches compare the hash with a reference and stop with an error on mismatch. The patch and
    /// repair kit branches pass the file straight on.
    /// </summary>
    private void OnHashCalculated(FileHasher hasher)
    {
        switch (appState)
        {
            case OperationStep.calculatingChecksumLauncherUpdate:
                Debug.Log(StringDecoder.amx(1200108154) + hasher.GetHash() + StringDecoder.amx(1200108123) + WebVersionConfig.current.checksumLauncherFull);
                if (WebVersionConfig.current.checksumLauncherFull != hasher.GetHash())
                {
                    Window.Taskbar.UpdateProgressValue(1f);
                    Window.Taskbar.SetProgressColor(Window.TaskbarColor.Red);
                    pbPrimary.val = 1f;
                    pbPrimary.Mode = ProgressBar.EMode.Error;
                    StatusMessage(@"Ошибка: проверьте свое интернет соединение и перезапустите программу.", EStatus.Error);
                    return;
                }
                // The verified archive is extracted into the update folder, from which
                // StartUpdatedLauncher later runs the new copy.
                ExtractLauncherUpdate(hasher.GetPath(), fullPathLauncherFolderUpdate);
                return;

            case OperationStep.calculatingChecksumFullGame:
                Debug.Log(string.Format(StringDecoder.amx(1200108529), hasher.GetHash(), WebVersionConfig.current.filesizeGameFull));
                if (StringDecoder.amx(1200108497) != hasher.GetHash())
                {
                    Window.Taskbar.SetProgressColor(Window.TaskbarColor.Red);
                    StatusMessage("Загруженный файл не соответствует своему описанию. Пожалуйста попробуйте заново закачать файл.", EStatus.Error);
                    Debug.Log(StringDecoder.amx(1200108417));
                    if (File.Exists(hasher.GetPath()))
                        File.Delete(hasher.GetPath());
                    appState = OperationStep.fatalError;
                    return;
                }
                StatusMessage(StringDecoder.amx(1200108340), EStatus.Default);
                ExtractGameArchive(hasher.GetPath(), fullPathGameFolderFull);
                return;

            // No comparison in this branch: the file goes straight to patching.
            case OperationStep.calculatingChecksumPatch:
                StatusMessage(StringDecoder.amx(1200108299), EStatus.Default);
                ApplyPatch(hasher.GetPath());
                return;

            case OperationStep.calculatingChecksumRepairKit:
                StatusMessage(StringDecoder.amx(1200107748), EStatus.Default);
                ExtractRepairKit(hasher.GetPath());
                return;
        }
    }

    /// <summary>
    /// Wraps LauncherExtractionSequence, stopping an earlier extraction coroutine first.
    /// </summary>
    private void ExtractLauncherUpdate(string archivePath, string extractTo)
    {
        if (coExtractLauncherUpdate != null)
            StopCoroutine(coExtractLauncherUpdate);
        StartCoroutine(LauncherExtractionSequence(archivePath, extractTo));
    }

    /// <summary>
    /// Waits until no second updated-launcher window is open, force-deletes the old update folder
    /// so no stale files survive, then starts the extractor.
    /// </summary>
    IEnumerator LauncherExtractionSequence(string archivePath, string extractTo)
    {
        appState = OperationStep.extractingLauncherUpdate;
        progressControls.Hide();
        yield return UpdatedLauncherWindowWaiter();

        StatusMessage(StringDecoder.amx(1200107143), EStatus.Default);
        try
        {
            // If the folder cannot be removed, the step stops with an error and the extractor is
            // never created.
            if (Directory.Exists(extractTo))
                FileOperations.ForceDeleteDirectory(extractTo);
        }
        catch
        {
            StatusMessage(StringDecoder.amx(1200107121), EStatus.Error);
            yield break;
        }

        StatusMessage(StringDecoder.amx(1200107051), EStatus.Default);
        // Handlers are attached before Start, so no status event is missed.
        sevenZExtractor = new SevenZExtractor(archivePath, extractTo);
        sevenZExtractor.OnStatusUpdated += SevenZExtractor_OnStatusUpdated;
        sevenZExtractor.OnExtractionError += SevenZExtractor_OnExtractionError;
        sevenZExtractor.OnExtractionSuccess += SevenZExtractor_OnExtractionSuccessLauncher;
        sevenZExtractor.Start();
    }

    /// <summary>
    /// The archive is deleted once extracted. Outside the editor, the new copy is started, and this
    /// process quits when that copy's window appears.
    /// </summary>
    private void SevenZExtractor_OnExtractionSuccessLauncher(SevenZExtractor extractor)
    {
        if (File.Exists(extractor.FilenameArchive))
        {
            File.Delete(extractor.FilenameArchive);
        }
        StatusMessage(StringDecoder.amx(1200107718), EStatus.Default);
        txtProgressText1.text = StringDecoder.amx(1200107718);
        pbPrimary.val = 1f;
        Debug.Log(StringDecoder.amx(1200107690) + extractor.PathExtractTo + StringDecoder.amx(1200102879));
        // In the editor there is no separate copy to start, so only closing messages are shown.
        if (!Application.isEditor)
        {
            StartUpdatedLauncher();
            return;
        }
        txtProgressText1.text = @"Эта программа закроется через несколько секунд.";
        txtProgressText2.text = @"Можете запустить игру снова, спасибо за пользование программой.";
    }

    /// <summary>
    /// Проверяет наличие папки для архивов, в противном случае создает ее.
    /// </summary>
    private bool CheckForArchivesStorage()
    {
        // Creates the folder if missing. The writable check runs only when creation did not fail.
        var _result = true;
        if (!Directory.Exists(fullPathArchivesFolder))
        {
            try
            {
                Directory.CreateDirectory(fullPathArchivesFolder);
            }
            catch
            {
                _result = false;
                Debug.LogError(StringDecoder.amx(1200107523) + fullPathArchivesFolder + StringDecoder.amx(1200108008));
            }
        }
        if (_result)
            _result = FileOperations.IsFolderWritable(fullPathArchivesFolder);

        return _result;
    }

    /// <summary>
    /// Удаляет папку для архивов.
    /// </summary>
    private bool DeleteArchivesStorageAndAllInfo()
    {
        // Directory.Delete without the recursive flag throws for a folder that still has files, so
        // this returns false unless the folder is empty.
        var _result = true;
        if (Directory.Exists(fullPathArchivesFolder))
        {
            try
            {
                Directory.Delete(fullPathArchivesFolder);
            }
            catch
            {
                _result = false;
                Debug.LogError(StringDecoder.amx(1200108016) + fullPathArchivesFolder + StringDecoder.amx(1200108008));
            }
        }

        return _result;
    }

    /// <summary>
    /// Удаляет архив с игрой из хранилища.
    /// </summary>
    private bool DeleteArchiveNewFromStorage()
    {
        // Returns true when the archive is absent or was deleted, and false only when deletion
        // threw.
        var _result = true;
        if (File.Exists(fullPathGameArchive))
        {
            try
            {
                File.Delete(fullPathGameArchive);
            }
            catch
            {
                _result = false;
                Debug.LogError(StringDecoder.amx(1200107993) + fullPathGameArchive + StringDecoder.amx(1200108008));
            }
        }

        return _result;
    }

    /// <summary>
    /// Переносит загруженный архив игры в хранилище, возвращает новый путь или null.
    /// </summary>
    private string MoveGameArchiveToStorage(string sourcePath)
    {
        // Any old archive must be gone first, because File.Move throws if the destination already
        // exists.
        if (!DeleteArchiveNewFromStorage())
        {
            StatusMessage(StringDecoder.amx(1200106014), EStatus.Error);
            appState = OperationStep.fatalError;
            return null;
        }

        var _moved = true;
        try
        {
            // On failure the step ends in fatalError and null is returned, so
            // GameVerificationSequence does not extract.
            File.Move(sourcePath, fullPathGameArchive);
        }
        catch
        {
            _moved = false;
            Debug.LogError(StringDecoder.amx(1200107964) + sourcePath + StringDecoder.amx(1200102213) + fullPathGameArchive + StringDecoder.amx(1200108008));
            StatusMessage(StringDecoder.amx(1200106014), EStatus.Error);
            appState = OperationStep.fatalError;
        }
        if (!_moved)
            return null;
        return fullPathGameArchive;
    }

    /// <summary>
    /// Wraps GameExtractionSequence, which both DoReinstallGame and the full-game download path
    /// use.
    /// </summary>
    private void ExtractGameArchive(string archivePath, string extractTo)
    {
        if (coGameFilesProcess != null)
            StopCoroutine(coGameFilesProcess);
        StartCoroutine(GameExtractionSequence(archivePath, extractTo));
    }

    /// <summary>
    /// Force-deletes the whole game folder before extraction, so a reinstall never mixes old and
    /// new files. Unlike the launcher and repair kit success handlers, the game handler keeps the
    /// archive, so DoReinstallGame can reuse it later.
    /// </summary>
    IEnumerator GameExtractionSequence(string archivePath, string extractTo)
    {
        appState = OperationStep.extractingFullGame;
        progressControls.Hide();
        StatusMessage(StringDecoder.amx(1200099607), EStatus.Default);
        try
        {
            // If deletion throws, the step stops with an error and the extractor is never started.
            if (Directory.Exists(extractTo))
                FileOperations.ForceDeleteDirectory(extractTo);
        }
        catch
        {
            StatusMessage(StringDecoder.amx(1200107255), EStatus.Error);
            yield break;
        }

        StatusMessage(StringDecoder.amx(1200107172), EStatus.Default);
        progressControls.Hide();
        sevenZExtractor = new SevenZExtractor(archivePath, extractTo);
        sevenZExtractor.OnStatusUpdated += SevenZExtractor_OnStatusUpdated;
        sevenZExtractor.OnExtractionError += SevenZExtractor_OnExtractionError;
        sevenZExtractor.OnExtractionSuccess += SevenZExtractor_OnExtractionSuccessGame;
        sevenZExtractor.Start();
    }

    /// <summary>
    /// Back to Default so closing is allowed, then the version check reads the settings from the
    /// freshly extracted game folder.
    /// </summary>
    private void SevenZExtractor_OnExtractionSuccessGame(SevenZExtractor extractor)
    {
        appState = OperationStep.Default;
        StatusMessage(StringDecoder.amx(1200107876), EStatus.Default);
        txtProgressText1.text = StringDecoder.amx(1200107876);
        pbPrimary.val = 1f;
        StatusGameVersionCheckPersonalRelease();
    }

    private void OnFullGameDownloaded(HttpDownloader downloader)
    {
        if (coGameVerification != null)
            StopCoroutine(coGameVerification);
        StartCoroutine(GameVerificationSequence(downloader));
    }

    /// <summary>
    /// Checks the downloaded length against filesizeGameFull. A match moves the file to storage and
    /// extracts it, a mismatch deletes it and ends in fatalError.
    /// </summary>
    IEnumerator GameVerificationSequence(HttpDownloader downloader)
    {
        progressControls.Hide();
        txtProgressText1.text = StringDecoder.amx(1200101323);
        txtProgressText2.text = StringDecoder.amx(1200101287);
        StatusMessage("Идет процесс обработки файла. Пожалуйста подождите.", EStatus.Default);
        yield return null;

        StatusMessage(StringDecoder.amx(1200101221), EStatus.Default);
        // Example: with 1,000,000 bytes expected, a 999,999-byte file takes the error branch and
        // is deleted.
        if (new FileInfo(downloader.GetTempFilePath()).Length == WebVersionConfig.current.filesizeGameFull)
        {
            Debug.Log(StringDecoder.amx(1200101186));
            string archivePath = MoveGameArchiveToStorage(downloader.GetTempFilePath());
            if (archivePath != null)
                ExtractGameArchive(archivePath, fullPathGameFolderFull);
        }
        else
        {
            Window.Taskbar.SetProgressColor(Window.TaskbarColor.Red);
            StatusMessage("Загруженный файл не соответствует своему описанию. Пожалуйста попробуйте заново закачать файл.", EStatus.Error);
            Debug.Log(StringDecoder.amx(1200101131));
            if (File.Exists(downloader.GetTempFilePath()))
                File.Delete(downloader.GetTempFilePath());
            appState = OperationStep.fatalError;
        }
    }

    /// <summary>
    /// Names the archive type for extractor messages. Any step not listed gets the default name.
    /// </summary>
    private string GetCompressedUpdateTypeString()
    {
        switch (appState)
        {
            case OperationStep.extractingLauncherUpdate:
                return StringDecoder.amx(1200107842);
            case OperationStep.extractingFullGame:
                return StringDecoder.amx(1200107864);
            case OperationStep.extractingRepairKit:
                return StringDecoder.amx(1200107816);
            default:
                return StringDecoder.amx(1200107837);
        }
    }

    #region Patching

    /// <summary>
    /// Wraps PatchVerificationSequence, stopping an earlier one first.
    /// </summary>
    private void OnPatchDownloaded(HttpDownloader downloader)
    {
        if (coPatchVerification != null)
            StopCoroutine(coPatchVerification);
        StartCoroutine(PatchVerificationSequence(downloader));
    }

    /// <summary>
    /// Checks the downloaded patch's length against the size in SettingsPatch before applying it.
    /// The yield lets the waiting text render first.
    /// </summary>
    IEnumerator PatchVerificationSequence(HttpDownloader downloader)
    {
        progressControls.Hide();
        txtProgressText1.text = "Подготовка к укомплектованию патча.";
        txtProgressText2.text = StringDecoder.amx(1200100451);
        StatusMessage("Идет процесс обработки файла. Пожалуйста подождите.", EStatus.Default);
        yield return null;

        // On a size mismatch only an error is shown. appState stays downloadingPatch, so the play
        // button can start this download again.
        if (new FileInfo(downloader.GetTempFilePath()).Length == SettingsPatch.current.filesize)
        {
            StatusMessage(StringDecoder.amx(1200102275), EStatus.Default);
            ApplyPatch(downloader.GetTempFilePath());
        }
        else
        {
            Window.Taskbar.SetProgressColor(Window.TaskbarColor.Red);
            StatusMessage("Пожалуйста попробуйте заново!", EStatus.Error);
        }
    }

    /// <summary>
    /// Called after the patch download, from the patch branch of OnHashCalculated, and from the
    /// play button after a disk-write error, which retries with the same patch file.
    /// </summary>
    private void ApplyPatch(string patchPath)
    {
        if (coGameFilesProcess != null)
            StopCoroutine(coGameFilesProcess);
        StartCoroutine(PatchApplicationSequence(patchPath));
    }

    /// <summary>
    /// Clears the folder for original files, with up to ten one-second attempts, then runs the
    /// patcher over the game folder with that folder and the patch file.
    /// </summary>
    IEnumerator PatchApplicationSequence(string patchPath)
    {
        appState = OperationStep.applyingPatch;
        progressControls.Hide();
        StatusMessage(StringDecoder.amx(1200101971), EStatus.Default);
        Window.Taskbar.SetProgressColor(Window.TaskbarColor.Green);
        pbPrimary.Mode = ProgressBar.EMode.ProgressUnknown;
        Debug.Log(StringDecoder.amx(1200101940) + fullPathPatchFolderOld);
        yield return null;

        var _success = false;
        var _counter = 0;
        var _maxCounter = 10;
        // If the folder still exists after ten failed attempts, the step stops with an error and
        // the patcher is never started.
        if (Directory.Exists(fullPathPatchFolderOld))
        {
            while (!_success && _counter < _maxCounter)
            {
                try
                {
                    FileOperations.DeleteDirectoryIfExists(fullPathPatchFolderOld);
                    _success = true;
                }
                catch
                {
                }
                if (_success) break;
                _counter++;
                StatusMessage(string.Format(StringDecoder.amx(1200101901), _counter, _maxCounter), EStatus.Error);
                yield return new WaitForSeconds(1f);
            }
            if (!_success)
            {
                StatusMessage(StringDecoder.amx(1200102353), EStatus.Error);
                yield break;
            }
        }

        txtProgressText1.text = StringDecoder.amx(1200102275);
        txtProgressText2.text = StringDecoder.amx(1200102296);
        StatusMessage(StringDecoder.amx(1200102296), EStatus.Default);
        pbPrimary.Mode = ProgressBar.EMode.ProgressUnknown;
        Debug.Log(StringDecoder.amx(1200102256) + fullPathGameFolderFull + StringDecoder.amx(1200102213) + fullPathPatchFolderOld);
        Debug.Log(StringDecoder.amx(1200102222) + fullPathPatcherTool);

        // Handlers are attached before Start, so neither progress nor the finish event can be
        // missed.
        patcherHelper = new PatcherHelper(fullPathGameFolderFull, fullPathPatchFolderOld, patchPath);
        patcherHelper.OnFinish += patcherHelper_OnFinish;
        patcherHelper.OnPatchingProgress += patcherHelper_OnPatchingProgress;
        Window.Taskbar.ResetProgress();
        Window.Taskbar.SetProgressColor(Window.TaskbarColor.Green);
        patcherHelper.Start();
    }

    /// <summary>
    /// On success the repair flag is cleared and the version hub runs again. A disk-write error
    /// offers a retry through the play button, and checksum or file errors go to RequestRepair.
    /// Other errors only show a message.
    /// </summary>
    private void patcherHelper_OnFinish(PatcherHelper helper)
    {
        Debug.Log(StringDecoder.amx(1200107787));
        if (helper.State == PatcherHelper.EState.Success)
        {
            StatusMessage("Все файлы успешно обновлены.", EStatus.Default);
            repairAttempted = false;
            StatusGameVersionCheckPersonalRelease();
            return;
        }

        Window.Taskbar.SetProgressColor(Window.TaskbarColor.Red);
        switch (helper.ErrorType)
        {
            // ShowPlay lets the user retry after closing other programs. OnPlayClicked in
            // applyingPatch calls ApplyPatch again with the same patch file.
            case PatcherHelper.EErrorType.DiskWrite:
                StatusMessage("Ошибка при записи нового файла. Пожалуйста закройте все лишние программы, чтобы завершить процесс обновления файла.", EStatus.Error);
                progressControls.ShowPlay();
                break;
            // RequestRepair itself waits for a running game, and fetches a repair kit at most once
            // per process.
            case PatcherHelper.EErrorType.Checksum:
                StatusMessage("Ошибка контрольной суммы при записи нового файла. Будет осуществлен запуск починки.", EStatus.Error);
                RequestRepair();
                break;
            case PatcherHelper.EErrorType.FilePatchingError:
                StatusMessage("Ошибка файла при записи нового файла. Будет осуществлен запуск починки.", EStatus.Error);
                RequestRepair();
                break;
            default:
                StatusMessage("Не распознанный код ошибки при выполнении патчинга.." + helper.ErrorType, EStatus.Error);
                break;
        }
    }

    /// <summary>
    /// Draws two phases, extraction and file patching, each taking the bar from 0 to 1. The applied
    /// count is total minus in progress: 10 total with 3 in progress shows 7 of 10.
    /// </summary>
    private void patcherHelper_OnPatchingProgress(PatcherHelper helper, PatcherHelper.EEventType statusBarEvent)
    {
        switch (statusBarEvent)
        {
            case PatcherHelper.EEventType.ExtractionStarted:
                StatusMessage("Подготовка к запуску обновления с помощь архива.", EStatus.Default);
                txtProgressText1.text = "Обновление файлов игры ...";
                txtProgressText2.text = "Проверка пожалуйста подождите ...";
                pbPrimary.val = 0f;
                Window.Taskbar.ResetProgress();
                TaskbarProgress(0f);
                break;

            case PatcherHelper.EEventType.ExtractionProgress:
                pbPrimary.val = helper.ProgressVal;
                TaskbarProgress(helper.ProgressVal);
                break;

            case PatcherHelper.EEventType.ExtractionSuccess:
                txtProgressText2.text = "Статус: проверка файлов патча на успешность извлечения завершена";
                pbPrimary.val = 1f;
                TaskbarProgress(1f);
                break;

            case PatcherHelper.EEventType.RemovedPatchArchive:
                txtProgressText2.text = "Статус: временые файлы удалены.";
                break;

            case PatcherHelper.EEventType.ExtractionError:
                txtProgressText2.text = "Статус: ошибка извлечения файла из патча";
                pbPrimary.Mode = ProgressBar.EMode.Error;
                pbPrimary.val = 1f;
                TaskbarProgress(1f);
                Window.Taskbar.SetProgressColor(Window.TaskbarColor.Red);
                StatusMessage("Во время процесса обновления произошла ошибка, обновление невозможно завершить." + PatcherHelper.ErrorDesc(helper.ErrorType), EStatus.Error);
                break;

            case PatcherHelper.EEventType.FilePatchingStarted:
                StatusMessage("Подготовка к запуску обновления с помощь архива.", EStatus.Default);
                txtProgressText1.text = "Обновление файлов игры ...";
                // Same applied-count formula as the progress case below.
                txtProgressText2.text = string.Format("Применение: {0} из {1}", helper.filePatchersCountMax - helper.filePatchersInProgress, helper.filePatchersCountMax);
                pbPrimary.val = 0f;
                Window.Taskbar.ResetProgress();
                TaskbarProgress(0f);
                break;

            case PatcherHelper.EEventType.FilePatchingProgress:
                txtProgressText2.text = string.Format("Применение: {0} из {1}", helper.filePatchersCountMax - helper.filePatchersInProgress, helper.filePatchersCountMax);
                pbPrimary.val = helper.ProgressVal;
                TaskbarProgress(helper.ProgressVal);
                break;

            case PatcherHelper.EEventType.FilePatchingSuccess:
                Debug.Log(statusBarEvent);
                txtProgressText2.text = "Статус: проверка файлов патча на успешность применения завершена.";
                pbPrimary.val = 1f;
                TaskbarProgress(1f);
                break;

            case PatcherHelper.EEventType.FilePatchingError:
                txtProgressText2.text = "Статус: ошибка применения патча к файлу игры.";
                pbPrimary.Mode = ProgressBar.EMode.Error;
                pbPrimary.val = 1f;
                TaskbarProgress(1f);
                Window.Taskbar.SetProgressColor(Window.TaskbarColor.Red);
                StatusMessage("Во время процесса обновления произошла ошибка, обновление невозможно завершить." + PatcherHelper.ErrorDesc(helper.ErrorType), EStatus.Error);
                break;
        }
    }

    /// <summary>
    /// Deletes the patch file and helper.FullPathFolderOld, then moves helper.FullPathFolderPatched
    /// to that path.
    /// </summary>
    private void SwapPatchedFolder(PatcherHelper helper)
    {
        if (coPatchedFolderSwap != null)
            StopCoroutine(coPatchedFolderSwap);
        StartCoroutine(PatchedFolderSwapSequence(helper));
    }

    /// <summary>
    /// The patch file gets up to ten deletion tries, and a failure only warns. The old folder gets
    /// up to ten tries, and a failure stops the sequence, because Directory.Move needs a free
    /// destination.
    /// </summary>
    IEnumerator PatchedFolderSwapSequence(PatcherHelper helper)
    {
        StatusMessage(StringDecoder.amx(1200099459), EStatus.Default);
        Debug.Log(string.Format(StringDecoder.amx(1200099478), helper.State));
        Debug.Log(string.Format(StringDecoder.amx(1200099447), helper.ErrorType));
        appState = OperationStep.swappingPatchedFolder;

        var _success = false;
        var _counter = 0;
        var _maxCounter = 10;
        // Retries, one second apart, cover files still held by another process.
        if (File.Exists(helper.FullPathPatch))
        {
            while (!_success && _counter < _maxCounter)
            {
                try
                {
                    File.Delete(helper.FullPathPatch);
                    _success = true;
                }
                catch
                {
                }
                if (_success) break;
                _counter++;
                StatusMessage(string.Format(StringDecoder.amx(1200099416), _counter, _maxCounter), EStatus.Error);
                yield return new WaitForSeconds(1f);
            }
            // A patch file that could not be deleted does not stop the folder swap.
            if (!_success)
                StatusMessage(StringDecoder.amx(1200099565), EStatus.Error);
        }

        Debug.Log(StringDecoder.amx(1200099352) + helper.FullPathFolderOld);
        _counter = 0;
        _success = false;
        // The counter and flag are reset so the folder gets its own ten attempts.
        if (Directory.Exists(helper.FullPathFolderOld))
        {
            while (!_success && _counter < _maxCounter)
            {
                try
                {
                    FileOperations.DeleteDirectoryIfExists(helper.FullPathFolderOld);
                    _success = true;
                }
                catch
                {
                }
                if (_success) break;
                _counter++;
                StatusMessage(string.Format(StringDecoder.amx(1200099816), _counter, _maxCounter), EStatus.Error);
                yield return new WaitForSeconds(1f);
            }
            if (!_success)
            {
                StatusMessage(StringDecoder.amx(1200099752), EStatus.Error);
                yield break;
            }
        }

        // Directory.Move throws if the destination exists, which the deletion above prevents.
        Directory.Move(helper.FullPathFolderPatched, helper.FullPathFolderOld);
        appState = OperationStep.Default;
        // quitAfterSwap is set by WantsToQuit when closing was asked during this step. The quit
        // happens only after the move is done.
        if (quitAfterSwap)
        {
            Application.Quit();
            yield break;
        }
        StatusMessage("Все файлы успешно обновлены.", EStatus.Default);
        StatusGameVersionCheckPersonalRelease();
    }

    #endregion

    #region Repair Kit

    /// <summary>
    /// Wraps RepairKitVerificationSequence, stopping an earlier one first.
    /// </summary>
    private void OnRepairKitDownloaded(HttpDownloader downloader)
    {
        if (coRepairKitVerification != null)
            StopCoroutine(coRepairKitVerification);
        StartCoroutine(RepairKitVerificationSequence(downloader));
    }

    /// <summary>
    /// Checks the repair kit's length against the size from its config before extracting.
    /// </summary>
    IEnumerator RepairKitVerificationSequence(HttpDownloader downloader)
    {
        progressControls.Hide();
        txtProgressText1.text = StringDecoder.amx(1200100411);
        txtProgressText2.text = StringDecoder.amx(1200100376);
        StatusMessage("Идет процесс обработки файла. Пожалуйста подождите.", EStatus.Default);
        yield return null;

        // SettingsPatch here holds the repair kit config, loaded by OnRepairKitConfigDownloaded.
        if (new FileInfo(downloader.GetTempFilePath()).Length == SettingsPatch.current.filesize)
        {
            StatusMessage(StringDecoder.amx(1200101707), EStatus.Default);
            ExtractRepairKit(downloader.GetTempFilePath());
        }
        else
        {
            Window.Taskbar.SetProgressColor(Window.TaskbarColor.Red);
            StatusMessage(StringDecoder.amx(1200100859), EStatus.Error);
        }
    }

    private void ExtractRepairKit(string archivePath)
    {
        if (coRepairKitExtraction != null)
            StopCoroutine(coRepairKitExtraction);
        StartCoroutine(RepairKitExtractionSequence(archivePath));
    }

    /// <summary>
    /// Extracts into a separate repair kit folder, not into the game folder. The files are moved
    /// over the game afterwards by RepairKitFileMoveSequence.
    /// </summary>
    IEnumerator RepairKitExtractionSequence(string archivePath)
    {
        appState = OperationStep.extractingRepairKit;
        progressControls.Hide();
        StatusMessage(StringDecoder.amx(1200101816), EStatus.Default);
        Window.Taskbar.SetProgressColor(Window.TaskbarColor.Green);
        pbPrimary.Mode = ProgressBar.EMode.ProgressUnknown;
        Debug.Log(StringDecoder.amx(1200101730) + fullPathRepairKitFolder);
        yield return null;

        var _success = false;
        var _counter = 0;
        var _maxCounter = 10;
        // An existing repair kit folder gets up to ten deletion tries, one second apart. Failure
        // stops the repair with an error.
        if (Directory.Exists(fullPathRepairKitFolder))
        {
            while (!_success && _counter < _maxCounter)
            {
                try
                {
                    FileOperations.DeleteDirectoryIfExists(fullPathRepairKitFolder);
                    _success = true;
                }
                catch
                {
                }
                if (_success) break;
                _counter++;
                StatusMessage(string.Format(StringDecoder.amx(1200101448), _counter, _maxCounter), EStatus.Error);
                yield return new WaitForSeconds(1f);
            }
            if (!_success)
            {
                StatusMessage(StringDecoder.amx(1200101397), EStatus.Error);
                yield break;
            }
        }

        txtProgressText1.text = StringDecoder.amx(1200101707);
        txtProgressText2.text = string.Empty;
        pbPrimary.Mode = ProgressBar.EMode.ProgressUnknown;
        Debug.Log(StringDecoder.amx(1200101673) + fullPathGameFolderFull + StringDecoder.amx(1200101639) + fullPathRepairKitFolder);
        StatusMessage(StringDecoder.amx(1200101650), EStatus.Default);

        // The repair success handler is attached, so a finished extraction leads to the file move
        // and not to the launcher or game handlers.
        sevenZExtractor = new SevenZExtractor(archivePath, fullPathRepairKitFolder);
        sevenZExtractor.OnStatusUpdated += SevenZExtractor_OnStatusUpdated;
        sevenZExtractor.OnExtractionError += SevenZExtractor_OnExtractionError;
        sevenZExtractor.OnExtractionSuccess += SevenZExtractor_OnExtractionSuccessRepair;
        sevenZExtractor.Start();
    }

    /// <summary>
    /// Deletes the extracted archive, then moves the extracted files over the game folder.
    /// </summary>
    private void SevenZExtractor_OnExtractionSuccessRepair(SevenZExtractor extractor)
    {
        if (File.Exists(extractor.FilenameArchive))
        {
            File.Delete(extractor.FilenameArchive);
        }
        StatusMessage(StringDecoder.amx(1200114914), EStatus.Default);
        txtProgressText1.text = StringDecoder.amx(1200114914);
        pbPrimary.val = 1f;
        Debug.Log(StringDecoder.amx(1200114885) + extractor.PathExtractTo + StringDecoder.amx(1200102879));
        MoveRepairKitFiles(extractor.PathExtractTo);
    }

    /// <summary>
    /// Wraps RepairKitFileMoveSequence, stopping an earlier move first.
    /// </summary>
    private void MoveRepairKitFiles(string sourceFolder)
    {
        if (coRepairKitFileMove != null)
            StopCoroutine(coRepairKitFileMove);
        StartCoroutine(RepairKitFileMoveSequence(sourceFolder));
    }

    /// <summary>
    /// Переносит распакованные файлы починки в папку с игрой с сохранением структуры папок.
    /// </summary>
    IEnumerator RepairKitFileMoveSequence(string sourceFolder)
    {
        // Switches the bar to real progress, because the file count below is known in advance.
        pbPrimary.val = 0f;
        pbPrimary.Mode = ProgressBar.EMode.Default;
        StatusMessage(StringDecoder.amx(1200102178), EStatus.Default);
        txtProgressText1.text = StringDecoder.amx(1200102148);

        // Collects every file under the extracted folder, including subfolders, before any file is
        // moved.
        string[] files = Directory.GetFiles(sourceFolder, StringDecoder.amx(1200101602), SearchOption.AllDirectories);
        Debug.Log(StringDecoder.amx(1200101612) + fullPathGameFolderFull);
        Debug.Log(StringDecoder.amx(1200101571) + sourceFolder);

        for (int i = 0; i < files.Length; i++)
        {
            string sourceFile = files[i];
            Uri fileUri = new Uri(sourceFile);
            // The relative path comes from URIs. For folder C:\R\ and file C:\R\a\b.dat it is
            // "a/b.dat", which becomes a\b.dat. UnescapeDataString turns encoded characters such
            // as %20 back into spaces. The folder must end with a separator to act as the base
            // directory.
            string relativePath = Uri.UnescapeDataString(new Uri(sourceFolder).MakeRelativeUri(fileUri).ToString().Replace('/', Path.DirectorySeparatorChar));
            Debug.Log(StringDecoder.amx(1200101541) + relativePath);
            string targetFile = Path.Combine(fullPathGameFolderFull, relativePath);
            Debug.Log(StringDecoder.amx(1200101567) + targetFile);

            // File.Move does not overwrite, so an existing game file is deleted first.
            if (File.Exists(targetFile))
                File.Delete(targetFile);
            // A failed move is only logged and the loop goes on. The integrity check that follows
            // finds any file still wrong.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
                File.Move(sourceFile, targetFile);
            }
            catch
            {
                Debug.LogError(StringDecoder.amx(1200101524) + sourceFile + StringDecoder.amx(1200102213) + targetFile);
            }

            // Example: with 4 files, the bar reads 0.25 after the first. An empty folder skips the
            // loop, so no division by zero happens.
            pbPrimary.val = (i + 1f) / files.Length;
            txtProgressText2.text = string.Format(StringDecoder.amx(1200101481), i + 1, files.Length);
            // One file per frame keeps the window responsive during long moves.
            yield return null;
        }

        var _success = false;
        var _counter = 0;
        var _maxCounter = 10;
        // Removes the emptied extraction folder with the same ten-try scheme as before the
        // extraction.
        if (Directory.Exists(fullPathRepairKitFolder))
        {
            while (!_success && _counter < _maxCounter)
            {
                try
                {
                    FileOperations.DeleteDirectoryIfExists(fullPathRepairKitFolder);
                    _success = true;
                }
                catch
                {
                }
                if (_success) break;
                _counter++;
                StatusMessage(string.Format(StringDecoder.amx(1200101448), _counter, _maxCounter), EStatus.Error);
                yield return new WaitForSeconds(1f);
            }
            if (!_success)
            {
                StatusMessage(StringDecoder.amx(1200101397), EStatus.Error);
                yield break;
            }
        }

        // Re-checks version and integrity. repairAttempted is still set, so another failure goes
        // to the reinstall offer instead of a second repair.
        StatusGameVersionCheckPersonalRelease();
    }

    #endregion

    /// <summary>
    /// Confirmation window opened by ReinstallGame and closed by DoReinstallGame.
    /// </summary>
    public void ModalWindowShow()
    {
        tModalWindow.gameObject.SetActive(true);
    }

    public void ModalWindowHide()
    {
        tModalWindow.gameObject.SetActive(false);
    }

    /// <summary>
    /// Hides the bar and both progress texts. ShowReinstallOffer calls this, and DoReinstallGame
    /// restores them with ProgressGUIShow.
    /// </summary>
    public void ProgressGUIHide()
    {
        pbPrimary.gameObject.SetActive(false);
        txtProgressText1.gameObject.SetActive(false);
        txtProgressText2.gameObject.SetActive(false);
    }

    public void ProgressGUIShow()
    {
        pbPrimary.gameObject.SetActive(true);
        txtProgressText1.gameObject.SetActive(true);
        txtProgressText2.gameObject.SetActive(true);
    }

    /// <summary>
    /// Решает, можно ли закрыть приложение сразу, или сначала нужно корректно остановить текущий процесс.
    /// </summary>
    public static bool WantsToQuit()
    {
        // Unity asks this on each quit request, and false cancels it. The stop coroutines set
        // ControlledExiting, clean up, then set Exiting and call Application.Quit again, so the
        // second request passes.
        Debug.Log(string.Format(StringDecoder.amx(1200114862), Instance.mode, Instance.appState));
        switch (Instance.mode)
        {
            case EMode.Exiting:
                return true;
            case EMode.ControlledExiting:
                return false;
            // In the updated copy an error allows closing at once. Otherwise the quit is refused
            // and LauncherUpdateSequence quits after copying, instead of starting the refreshed
            // launcher.
            case EMode.Updated:
                if (Instance.status == EStatus.Error)
                    return true;
                Instance.launchAfterUpdate = false;
                return false;
            case EMode.UnknownLocation:
                return true;
            case EMode.Normal:
                // allowExitOnError with an Error status lets the app close without any
                // step-specific stop.
                if (Instance.status == EStatus.Error && allowExitOnError)
                    return true;
                // Steps without a case here, such as downloadingPatch, downloadingRepairKit or
                // extractingRepairKit, quit immediately through default.
                switch (Instance.appState)
                {
                    case OperationStep.Default:
                        return true;
                    case OperationStep.fatalError:
                        Debug.Log(StringDecoder.amx(1200114797));
                        return true;
                    case OperationStep.downloadingWebVersion:
                        return true;
                    case OperationStep.downloadingLauncherUpdate:
                    case OperationStep.downloadingFullGame:
                        Instance.StopDownloadingAndExit();
                        return false;
                    case OperationStep.calculatingChecksumLauncherUpdate:
                    case OperationStep.calculatingChecksumFullGame:
                    case OperationStep.calculatingChecksumRepairKit:
                        Instance.StopValidatingAndExit();
                        return false;
                    case OperationStep.extractingLauncherUpdate:
                    case OperationStep.extractingFullGame:
                        Instance.StopUnpackingAndExit();
                        return false;
                    case OperationStep.applyingPatch:
                        Instance.StopApplyingPatchAndExit();
                        return false;
                    // Refuses the quit so the folder move is not interrupted.
                    // PatchedFolderSwapSequence quits once the move is done.
                    case OperationStep.swappingPatchedFolder:
                        Instance.quitAfterSwap = true;
                        return false;
                    case OperationStep.checkingGameIntegrity:
                        Instance.StopIntegrityCheckAndExit();
                        return false;
                    case OperationStep.checkingLauncherIntegrity:
                        Instance.StopCheckingLauncherIntegrityAndExit();
                        return false;
                    // Any other step closes without cleanup.
                    default:
                        return true;
                }
            default:
                return true;
        }
    }

    /// <summary>
    /// Resumes the current step after a pause or an error. Each case matches a step in which the
    /// play button is shown.
    /// </summary>
    private void OnPlayClicked()
    {
        switch (appState)
        {
            case OperationStep.downloadingLauncherUpdate:
            case OperationStep.downloadingFullGame:
            case OperationStep.downloadingPatch:
            case OperationStep.downloadingRepairKit:
                // Start is called again on the same downloader; how it resumes is up to
                // HttpDownloader.
                currentDownloader.Start(true);
                progressControls.ShowPause();
                break;

            case OperationStep.extractingLauncherUpdate:
            case OperationStep.extractingFullGame:
            case OperationStep.extractingPatch:
            case OperationStep.extractingRepairKit:
                // Restarts the existing extractor and hides the controls again, since extraction
                // cannot be paused.
                sevenZExtractor.Start();
                progressControls.Hide();
                break;

            // Reruns the whole patch sequence with the patch file the last patcher used.
            case OperationStep.applyingPatch:
                ApplyPatch(patcherHelper.FullPathPatch);
                break;

            case OperationStep.applyingRepairKit:
                ExtractRepairKit(fileHasher.GetPath());
                break;
        }
    }

    /// <summary>
    /// Only downloads can be paused. In any other step this does nothing.
    /// </summary>
    private void OnPauseClicked()
    {
        switch (appState)
        {
            case OperationStep.downloadingLauncherUpdate:
            case OperationStep.downloadingFullGame:
            case OperationStep.downloadingPatch:
            case OperationStep.downloadingRepairKit:
                currentDownloader.Pause();
                progressControls.ShowPlay();
                break;
        }
    }
}
