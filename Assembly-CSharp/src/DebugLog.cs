/*
 * Calls to Write compile away unless DEBUG is defined, and the method writes nothing.
 */
using System.Diagnostics;

internal sealed class DebugLog
{
    public DebugLog()
    {
    }

    [Conditional("DEBUG")]
    public static void Write(string message)
    {
    }
}
