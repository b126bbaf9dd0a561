/*
 * Uses a machine-wide named mutex to tell whether this process is the first running instance, and
 * deletes the app's cache subfolders next to the executable. TryAcquireFirstInstanceMutex records
 * in _ownsMutex whether this process created the mutex. ReleaseFirstInstanceMutex releases it only
 * in that case, but always disposes and clears the handle, so it can be called even after a failed
 * acquire. The cleanup does not check the mutex; callers decide when to run it, and all of its
 * errors are swallowed.
 */
using System;
using System.IO;
using System.Threading;

namespace DalsaLix.Services;

public static class AppCacheService
{
    private const string GlobalMutexName = "Global\\DalsaLix_FirstInstance_CacheCleanup";

    private static Mutex? _mutex;
    private static bool _ownsMutex;

    public static bool TryAcquireFirstInstanceMutex()
    {
        try
        {
            // createdNew is true only when this call created the named mutex; if another process
            // already holds the name, the result is false. The "Global\" prefix makes the name
            // shared across sessions.
            _mutex = new Mutex(initiallyOwned: true, name: GlobalMutexName, out var createdNew);
            _ownsMutex = createdNew;
            return _ownsMutex;
        }
        catch
        {
            // Any failure to create or open the mutex counts as not being the first instance.
            _ownsMutex = false;
            return false;
        }
    }

    public static void ReleaseFirstInstanceMutex()
    {
        try
        {
            // Only the creator releases, so a process that merely opened an existing mutex never
            // tries to release one it does not own.
            if (_ownsMutex && _mutex != null)
            {
                _mutex.ReleaseMutex();
            }
        }
        catch
        {
            // Best-effort only.
        }
        finally
        {
            // Resetting state here makes a second call harmless.
            _ownsMutex = false;
            _mutex?.Dispose();
            _mutex = null;
        }
    }

    public static void CleanupAllCacheFoldersBestEffort()
    {
        try
        {
            // IMPORTANT: cache paths must be next to app executable (not user-dependent).
            var appBaseDir = AppDomain.CurrentDomain.BaseDirectory;
            // The folders removed here match the cache/config and cache/json roots used by
            // ConfigRepository.
            var cacheParent = Path.Combine(appBaseDir, "cache");

            if (!Directory.Exists(cacheParent))
                return;

            // Remove only the known cache subfolders used by this app.
            DeleteDirSafe(Path.Combine(cacheParent, "config"));
            // Each subfolder is deleted in its own guarded call, so one locked folder does not
            // stop the others.
            DeleteDirSafe(Path.Combine(cacheParent, "version_cache"));
            DeleteDirSafe(Path.Combine(cacheParent, "item_cache"));
            DeleteDirSafe(Path.Combine(cacheParent, "json"));
        }
        catch
        {
            // Best-effort cleanup only.
        }
    }

    private static void DeleteDirSafe(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch
        {
            // Ignore cleanup errors (antivirus, locks, etc.).
        }
    }
}
