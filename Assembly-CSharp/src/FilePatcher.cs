/*
 * Applies one patch by running the program at PatcherHelperManager.FullPathExecutableHpatchZ on a
 * background thread, reporting through State, ErrorType and OnFinish. The constructor fixes the
 * paths and creates a temp subfolder for the output. Start then runs DoPatching, which passes the
 * old, new-existing and output paths to the tool and waits for it. On exit code 0 it deletes both
 * inputs and moves the output onto the old file's path; nonzero codes map to an error type.
 */
using System;
using System.IO;
using System.Threading;

public class FilePatcher
{
    public enum EState
    {
        Ready,
        InProgress,
        Success,
        Error,
        Aborting,
        Aborted
    }

    public delegate void DlgOnFinish(FilePatcher patcher);

    private sealed class OutputCapture
    {
        public System.Text.StringBuilder StandardOutput;
        public System.Text.StringBuilder StandardError;
    }

    string fullPathFileOld;

    string fullPathFileNewExisting;

    string fullPathFileNew;

    string patchPath;

    string patchedFileName;

    EState state = EState.Ready;

    /// <summary>
    /// Meaningful only when State is Error.
    /// </summary>
    PatcherHelper.EErrorType errorType;

    public DlgOnFinish OnFinish;

    private Thread thread;

    public EState State => state;

    public PatcherHelper.EErrorType ErrorType => errorType;

    public string FullPathFileOld => fullPathFileOld;

    public FilePatcher(string oldFilePath, string newExistingFilePath, string patchFilePath, string patchedName)
    {
        fullPathFileOld = oldFilePath;
        fullPathFileNewExisting = newExistingFilePath;
        // The output goes into a subfolder of the new-existing file's directory, created here if
        // absent, so constructing a patcher already touches the disk.
        string tempFolder = Path.GetDirectoryName(newExistingFilePath) + Path.DirectorySeparatorChar + "3DXLauncherTempDownloaded";

        if (!Directory.Exists(tempFolder))
        {
            Directory.CreateDirectory(tempFolder);
        }

        fullPathFileNew = tempFolder + Path.DirectorySeparatorChar + patchedName;
        UnityEngine.Debug.Log(fullPathFileNew);
        patchPath = patchFilePath;
        patchedFileName = patchedName;
    }

    public void Start()
    {
        // State is set before the thread starts, so a caller polling State after Start never sees
        // Ready.
        state = EState.InProgress;
        thread = new Thread(DoPatching);
        thread.Start();
    }

    public void Stop()
    {
        // Aborted is written in finally whether or not Interrupt works. Interrupt only takes
        // effect while the worker is blocked, for example in WaitForExit. DoPatching still writes
        // Success or Error when it ends, which can replace Aborted.
        state = EState.Aborting;

        try
        {
            if (thread != null)
            {
                thread.Interrupt();
            }
        }
        catch
        {
        }
        finally
        {
            state = EState.Aborted;
        }
    }

    /// <summary>
    /// Applies Windows command-line quoting. Backslashes are counted and written only once the next
    /// character is known: doubled plus one before a quote, unchanged before other characters, and
    /// doubled at the end so the closing quote stays unescaped. Example: a"b becomes "a\"b" and a\
    /// becomes "a\\". Null is treated as empty, giving "".
    /// </summary>
    private static string QuoteArgument(string value)
    {
        var quoted = new System.Text.StringBuilder("\"");
        int backslashes = 0;
        foreach (char ch in value ?? string.Empty)
        {
            if (ch == '\\')
            {
                backslashes++;
                continue;
            }

            quoted.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
            quoted.Append(ch);
            backslashes = 0;
        }

        quoted.Append('\\', backslashes * 2);
        quoted.Append('"');
        return quoted.ToString();
    }

    public void DoPatching()
    {
        string errorText;
        // Argument order is old file, new-existing file, output file.
        string arguments = QuoteArgument(fullPathFileOld) + " " + QuoteArgument(fullPathFileNewExisting) + " " + QuoteArgument(fullPathFileNew);
        UnityEngine.Debug.Log("OldFilePath " + fullPathFileOld + " NewExistingFilePath " + fullPathFileNewExisting + " NewFilePath " + fullPathFileNew);
        UnityEngine.Debug.Log("arguments " + arguments);
        var process = new System.Diagnostics.Process();
        
        int exitCode = -1;

        try
        {
            process.StartInfo.FileName = PatcherHelperManager.FullPathExecutableHpatchZ;
            process.StartInfo.Arguments = arguments;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.EnableRaisingEvents = false;
            // Both handlers append to this one shared object as lines arrive; null Data marks end
            // of stream and is skipped.
            var capture = new OutputCapture();
            capture.StandardOutput = new System.Text.StringBuilder();
            capture.StandardError = new System.Text.StringBuilder();

            process.OutputDataReceived += (sender, args) =>
            {
                if (args.Data != null)
                {
                    capture.StandardOutput.AppendLine(args.Data);
                }
            };

            process.ErrorDataReceived += (sender, args) =>
            {
                if (args.Data != null)
                {
                    capture.StandardError.AppendLine(args.Data);
                }
            };

            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // With no timeout, WaitForExit also waits for the redirected streams to drain, so both
            // builders are complete when read below.
            process.WaitForExit();
            // Trimmed so the exact-text checks under exit code 12 compare one line without a
            // trailing newline.
            errorText = capture.StandardError.ToString().Trim();
            exitCode = process.ExitCode;
        }
        catch (Exception e)
        {
            // The tool could not be started (or the wait was interrupted): exitCode stays -1, which is
            // reported as an Unknown error, so OnFinish still fires.
            errorText = e.Message;
        }
        finally
        {
            process.Close();
        }

        if (exitCode == 0)
        {
            try
            {
                // Order matters: the old file is deleted before File.Move because Move fails when
                // the destination exists. Any exception in these steps is reported as
                // FilePatchingError.
                if (File.Exists(fullPathFileNewExisting))
                {
                    File.Delete(fullPathFileNewExisting);
                }

                if (File.Exists(fullPathFileOld))
                {
                    File.Delete(fullPathFileOld);
                }

                if (File.Exists(fullPathFileNew))
                {
                    File.Move(fullPathFileNew, fullPathFileOld);
                }

                state = EState.Success;
            }
            catch
            {
                errorType = PatcherHelper.EErrorType.FilePatchingError;
                state = EState.Error;
            }
        }
        else
        {
            switch (exitCode)
            {
                case 12:
                    // Code 12 maps to OldNotExists only for these two exact stderr texts; any
                    // other text is Unknown.
                    if (errorText == "check oldPath data error!")
                    {
                        errorType = PatcherHelper.EErrorType.OldNotExists;
                    }
                    else if (errorText == "oldPath file can't open")
                    {
                        errorType = PatcherHelper.EErrorType.OldNotExists;
                    }
                    else
                    {
                        errorType = PatcherHelper.EErrorType.Unknown;
                    }

                    break;
                case 110:
                    errorType = PatcherHelper.EErrorType.Checksum;
                    break;
                case 111:
                    errorType = PatcherHelper.EErrorType.DiskWrite;
                    break;
                case 2:
                    errorType = PatcherHelper.EErrorType.PatchNotExists;
                    break;
                // Unrecognised codes, including -1, are logged with the error text before being
                // reported as Unknown.
                default:
                    UnityEngine.Debug.LogError(string.Format("Unknown patcher return value: {0}", exitCode));
                    UnityEngine.Debug.LogError(errorText);
                    errorType = PatcherHelper.EErrorType.Unknown;
                    break;
            }

            state = EState.Error;
        }

        // Called on every path, from the worker thread, after State has reached its final value.
        OnFinish?.Invoke(this);
    }

    public override string ToString()
    {
        return "File Path : " + fullPathFileOld + " Patch Path : " + patchPath + " Patched File Path : " + patchedFileName + " State : " + state;
    }
}
