using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

/// <summary>
/// Computes a file's SHA-256 on a worker thread; the result is handed on through ChecksumHelperManager on the main
/// thread.
/// </summary>
public class FileHasher
{
    public delegate void DlgOnHashCalculated(FileHasher hasher);

    /// <summary>
    /// Raised on the main thread once the hash is known; not raised after Stop.
    /// </summary>
    public DlgOnHashCalculated OnHashCalculated;

    private readonly string path;
    private string hash;
    private volatile bool done;
    private volatile bool stopped;
    private Thread thread;

    public FileHasher(string filePath)
    {
        path = filePath;
    }

    /// <summary>
    /// Makes sure the manager that raises the results exists.
    /// </summary>
    public static void Init()
    {
        _ = ChecksumHelperManager.Instance;
    }

    public void Start()
    {
        done = false;
        stopped = false;
        thread = new Thread(ComputeHash);
        thread.Start();
        ChecksumHelperManager.Instance.StartCoroutine(Coroutine_WaitForHash());
    }

    public void Stop()
    {
        stopped = true;
    }

    public string GetPath()
    {
        return path;
    }

    /// <summary>
    /// Lowercase hex, as sha256sum prints it; null until done.
    /// </summary>
    public string GetHash()
    {
        return hash;
    }

    private void ComputeHash()
    {
        try
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (stopped)
                    {
                        return;
                    }
                    sha.TransformBlock(buffer, 0, read, null, 0);
                }
                sha.TransformFinalBlock(buffer, 0, 0);
                hash = BitConverter.ToString(sha.Hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError(e.Message);
        }
        finally
        {
            done = true;
        }
    }

    private IEnumerator Coroutine_WaitForHash()
    {
        while (!done)
        {
            yield return null;
        }
        if (!stopped)
        {
            OnHashCalculated?.Invoke(this);
        }
    }
}
