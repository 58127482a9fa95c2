// Stand-in for the Unity player, the host program of the launcher's scripts. It builds the screen that the
// launcher's scene would hold (blank images), gives the window the title the launcher's own check looks for, and
// runs the engine loop. Console screen: each Text change is printed to standard output as "name: text"; a line on
// standard input names a button to click; "quit" is closing the window.
using System;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

internal static class Player
{
    private static Main main;

    public static int Main()
    {
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        Text.TextChanged += text => Console.WriteLine(text.gameObject.name + ": " + text.text);
        Window.SetTitle(StringDecoder.amx(1200106604));

        BuildScreen();
        // The reader is a background thread, so a ReadLine still waiting can't keep the process
        // alive. Each command goes through Engine.Post, so Execute runs on the frame loop's thread
        // before that frame's Start and Update.
        new Thread(ReadCommands) { IsBackground = true }.Start();
        Engine.Run();
        // Environment.Exit raises ProcessExit, which deletes the window entry that Window.SetTitle
        // registered; it does not return, so the return below is never reached.
        Environment.Exit(0);
        return 0;
    }

    private static void ReadCommands()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string command = line.Trim();
            Engine.Post(() => Execute(command));
        }
    }

    private static void Execute(string command)
    {
        if (command == "quit")
        {
            Application.Quit();
            return;
        }
        // A player gets clicks as pointer events; here a name finds the object, and its onClick
        // listeners are invoked directly.
        GameObject target = GameObject.Find(command);
        Button button = target == null ? null : target.GetComponent<Button>();
        if (button == null)
        {
            Debug.Log("No button to click: " + command);
            return;
        }
        button.onClick.Invoke();
    }

    private static GameObject Add(string name, Transform parent, bool active = true)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        go.SetActive(active);
        return go;
    }

    private static T Add<T>(string name, Transform parent, bool active = true) where T : Component
    {
        return Add(name, parent, active).AddComponent<T>();
    }

    private static Button AddButton(string name, Transform parent, UnityEngine.Events.UnityAction action, bool active = true)
    {
        Button button = Add<Button>(name, parent, active);
        if (action != null)
        {
            button.onClick.AddListener(action);
        }
        return button;
    }

    private static ProgressBar AddProgressBar(string name, Transform parent)
    {
        GameObject go = Add(name, parent);
        Add<Image>("Fill", go.transform);
        ProgressBar bar = go.AddComponent<ProgressBar>();
        bar.imgFill = go.transform.Find("Fill").GetComponent<Image>();
        return bar;
    }

    private static void BuildScreen()
    {
        // The object the launcher's managers look up by name.
        var root = new GameObject("Launcher3DXInstance");
        RectTransform rootRect = root.AddComponent<RectTransform>();
        rootRect.sizeDelta = new Vector2(800f, 450f);
        Transform canvas = root.transform;

        main = root.AddComponent<Main>();
        main.rootRect = rootRect;
        main.txtStatus = Add<Text>("txtStatus", canvas);
        main.txtVersionLauncher = Add<Text>("txtVersionLauncher", canvas);
        main.txtVersionGame = Add<Text>("txtVersionGame", canvas);
        main.txtProgressText1 = Add<Text>("txtProgressText1", canvas);
        main.txtProgressText2 = Add<Text>("txtProgressText2", canvas);
        main.tTestProgressAnimation = Add<RectTransform>("Spinner", canvas);
        main.imgIconError = Add<Image>("IconError", canvas, false);
        main.imgIconAttention = Add<Image>("IconAttention", canvas, false);
        main.imgIconSuccess = Add<Image>("IconSuccess", canvas, false);
        main.pbPrimary = AddProgressBar("ProgressPrimary", canvas);
        main.pbSecondary = AddProgressBar("ProgressSecondary", canvas);

        GameObject controls = Add("ProgressControls", canvas);
        Button play = AddButton("btnPlay", controls.transform, null, false);
        Button pause = AddButton("btnPause", controls.transform, null, false);
        UiProgressControls progressControls = controls.AddComponent<UiProgressControls>();
        progressControls.btnPlay = play;
        progressControls.btnPause = pause;
        progressControls.main = main;
        main.progressControls = progressControls;

        main.goReinstallGame = AddButton("btnReinstall", canvas, main.ReinstallGame, false).gameObject;
        main.tModalWindow = Add<RectTransform>("ModalWindow", canvas);
        AddButton("btnYes", main.tModalWindow, main.DoReinstallGame);
        AddButton("btnNo", main.tModalWindow, main.ModalWindowHide);
        main.tModalWindow.gameObject.SetActive(false);
        AddButton("btnClose", canvas, main.ExitProgram);
        AddButton("btnTest", canvas, main.StartTestCoroutine);

        BuildDecorations(canvas);
    }

    private static void BuildDecorations(Transform canvas)
    {
        GameObject star = Add("Star", canvas);
        Add<Image>("StarOut", star.transform);
        Add<Image>("StarIn", star.transform);
        for (int i = 1; i <= 3; i++)
        {
            Add<Image>("StarLit" + i, star.transform);
        }
        star.AddComponent<StarAnimation>();

        Add<Image>("Glow", canvas).gameObject.AddComponent<UIGlowAnimation>();

        GameObject logo = Add("Logo", canvas);
        logo.AddComponent<CanvasGroup>();
        logo.AddComponent<UIScaleAndAlphaAnim>();

        GameObject darkScreen = Add("DarkScreen", canvas);
        darkScreen.AddComponent<CanvasGroup>().alpha = 1f;
        darkScreen.AddComponent<UIDarkScreen>();
    }
}
