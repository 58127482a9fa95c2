/*
 * Hands out handles over one shared ContextStore, and decrypts an embedded manifest resource into
 * a stream cached per thread.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

internal static class ResourceLoader
{
    private static ContextStore contextStore;

    /// <summary>
    /// Each thread decrypts once, on its first call, and its later calls get the same stream at
    /// whatever position earlier reads left.
    /// </summary>
    [ThreadStatic]
    private static Stream resourceStream;

    /// <summary>
    /// Synchronized locks on the type, so concurrent first calls create one store; each call still
    /// returns a new handle.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public static ContextHandle GetContext()
    {
        if (contextStore == null)
        {
            contextStore = new ContextStore();
        }
        return new ContextHandle(contextStore);
    }

    public static string GetResourceName()
    {
        return StringDecoder.amx(1200099273);
    }

    public static Stream GetResourceStream()
    {
        if (resourceStream == null)
        {
            resourceStream = StreamDecryptor.Decrypt(typeof(ResourceLoader).Assembly.GetManifestResourceStream("7f830b22a7f34befccbde6ae639dd73b"), System.Text.Encoding.UTF8.GetBytes("RESOURCE_KEY_PLACEHOLDER"), GetResourceName());
        }
        return resourceStream;
    }
}
