using System;
using System.IO;

/// <summary>
/// File and folder helpers shared by Main, HttpDownloader and SevenZExtractor.
/// </summary>
internal static class FileOperations
{
    private static readonly string[] sizeUnits = { "B", "KB", "MB", "GB", "TB" };

    /// <summary>
    /// True when the folder exists and a file can be created in it.
    /// </summary>
    public static bool IsFolderWritable(string path)
    {
        if (!Directory.Exists(path))
        {
            return false;
        }
        try
        {
            using (new FileStream(Path.Combine(path, Guid.NewGuid().ToString("N") + ".tmp"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
            {
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Size in bytes as text with the largest unit that keeps the number at 1 or more, e.g. 1536 gives "1.5 KB".
    /// </summary>
    public static string FormatSize(float bytes)
    {
        int unit = 0;
        while (Math.Abs(bytes) >= 1024f && unit < sizeUnits.Length - 1)
        {
            bytes /= 1024f;
            unit++;
        }
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.##} {1}", bytes, sizeUnits[unit]);
    }

    /// <summary>
    /// Copies a folder with its subfolders; existing files are replaced only when overwrite is true.
    /// </summary>
    public static void CopyDirectory(string sourcePath, string destinationPath, bool overwrite)
    {
        Directory.CreateDirectory(destinationPath);
        foreach (string file in Directory.GetFiles(sourcePath))
        {
            File.Copy(file, Path.Combine(destinationPath, Path.GetFileName(file)), overwrite);
        }
        foreach (string folder in Directory.GetDirectories(sourcePath))
        {
            CopyDirectory(folder, Path.Combine(destinationPath, Path.GetFileName(folder)), overwrite);
        }
    }

    /// <summary>
    /// Deletes a folder that Directory.Delete could not: read-only flags are cleared first. Throws on failure.
    /// </summary>
    public static void ForceDeleteDirectory(string path)
    {
        foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
        {
            File.SetAttributes(file, FileAttributes.Normal);
        }
        Directory.Delete(path, true);
    }

    /// <summary>
    /// Seconds as h:mm:ss; a negative value (unknown) gives "--:--".
    /// </summary>
    public static string FormatTime(float seconds)
    {
        if (seconds < 0f || float.IsNaN(seconds) || float.IsInfinity(seconds))
        {
            return "--:--";
        }
        TimeSpan time = TimeSpan.FromSeconds(seconds);
        return string.Format("{0}:{1:00}:{2:00}", (int)time.TotalHours, time.Minutes, time.Seconds);
    }

    /// <summary>
    /// Deletes a folder with everything in it; throws when it cannot, so callers can retry.
    /// </summary>
    public static void DeleteDirectoryIfExists(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, true);
        }
    }

    /// <summary>
    /// Deletes a folder if it exists; false when it could not be removed.
    /// </summary>
    public static bool DeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                ForceDeleteDirectory(path);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }
}
