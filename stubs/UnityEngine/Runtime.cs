// Stand-in for the Unity engine's static services the launcher calls: Application, Screen,
// QualitySettings, Debug (to standard error, one line per message), Time and Input (there is no
// mouse or keyboard here).
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public static event Func<bool> wantsToQuit;

        public static bool isEditor { get { return false; } }

        /// <summary>
        /// As a player's: the folder named after the executable with "_Data", beside it.
        /// </summary>
        public static string dataPath
        {
            get
            {
                string executable = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                return Path.Combine(Path.GetDirectoryName(executable), Path.GetFileNameWithoutExtension(executable) + "_Data").Replace('\\', '/');
            }
        }

        public static int targetFrameRate { get; set; } = -1;

        public static bool runInBackground { get; set; }

        /// <summary>
        /// Asks the wantsToQuit handlers in subscription order; the first that answers false cancels
        /// the quit. A handler that throws is logged and counts as agreeing.
        /// </summary>
        public static void Quit()
        {
            if (Engine.HasQuit)
                return;
            Func<bool> handlers = wantsToQuit;
            if (handlers != null)
            {
                foreach (Func<bool> handler in handlers.GetInvocationList())
                {
                    try
                    {
                        if (!handler())
                            return;
                    }
                    catch (Exception e)
                    {
                        Debug.LogError(e.ToString());
                    }
                }
            }
            Engine.Quit();
        }

        internal static void ForgetQuitHandlers()
        {
            wantsToQuit = null;
        }
    }

    public static class Screen
    {
        public static void SetResolution(int width, int height, bool fullscreen)
        {
        }
    }

    public static class QualitySettings
    {
        public static int maxQueuedFrames { get; set; } = 2;
    }

    public static class Debug
    {
        static readonly object writeLock = new object();

        public static void Log(object message)
        {
            Write("", message);
        }

        public static void LogError(object message)
        {
            Write("Error: ", message);
        }

        static void Write(string prefix, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            text = text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", " | ");
            lock (writeLock)
                Console.Error.WriteLine(prefix + text);
        }
    }

    public static class Time
    {
        /// <summary>
        /// Seconds from startup (or Engine.Reset) to the start of this frame.
        /// </summary>
        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; }

        public static float realtimeSinceStartup { get { return Engine.Realtime; } }
    }

    public enum KeyCode
    {
        Mouse0 = 323
    }

    public static class Input
    {
        public static Vector3 mousePosition { get { return new Vector3(0f, 0f, 0f); } }

        public static bool GetKeyDown(KeyCode key)
        {
            return false;
        }

        public static bool GetKeyUp(KeyCode key)
        {
            return false;
        }
    }
}
