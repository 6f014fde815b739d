/*
 * Appends timestamped messages to a text file under the plugin's Logs folder, but only when the
 * instance was created with debug output enabled, and moves the file to an ".old" copy once it
 * grows past 10 MB. One static semaphore, shared by every instance, serializes writing, clearing
 * and reading so that a move, a delete and a read never interleave. The file path is worked out
 * once through the engine's file provider and cached in a static field. Logging swallows every
 * failure, while clearing and reading return the exception message instead of throwing.
 */
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Marketplace.BestBuy.Logger;

/// <summary>
/// Provides methods for saving log entries on the local system in a txt file.
/// </summary>
public class ZENDATRALogger
{
    private const long maxLength = 10 * 1024 * 1024; // 10 MB

    private readonly bool IsEnabled;

    /// <summary>
    /// Full path of the current log file, set on the first call to _getFileName and then reused by
    /// every instance.
    /// </summary>
    private static string? _fileName;

    public ZENDATRALogger(bool showDebugInfo = false)
    {
        IsEnabled = showDebugInfo;
    }

    private static string _getFileName()
    {
        if (_fileName == null)
        {
            // Dots become underscores, so a system name of "A.B" gives "A_B.txt". An empty name
            // falls back to the class name.
            string name = PluginLog.SystemName.Replace(".", "_");
            if (name.Length == 0)
                name = "ZENDATRALogger";

            _fileName = EngineContext.Current
                .Resolve<INopFileProvider>()
                .MapPath($"~/Plugins/Logs/{name}.txt");
        }

        return _fileName;
    }

    private static string _getOldFileName()
    {
        // The rotated copy sits beside the current log with the same base name, so "name.txt"
        // pairs with "name.old".
        return Path.ChangeExtension(_getFileName(), ".old");
    }

    public async Task LogMessageAsync(string message)
    {
        try
        {
            if (!IsEnabled)
                return;

            message = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss:fff}{Environment.NewLine}{message}{Environment.NewLine}";

            await Locker.WaitAsync();

            try
            {
                var fi = new FileInfo(_getFileName());
                // Rotation happens only when the file is over 10 MB. The overwrite flag replaces
                // any earlier ".old" file, so at most one rotated copy is kept, and the append
                // below then starts a fresh file.
                if (fi.Exists && fi.Length > maxLength)
                {
                    File.Move(fi.FullName, _getOldFileName(), true);
                }

                // Append mode creates the file if it is missing. The share flags let other handles
                // read, write or delete it while this one is open.
                await using var fs = new FileStream(fi.FullName, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
                await using var sw = new StreamWriter(fs);
                // The message already ends with a newline and WriteLineAsync adds another, so
                // entries are separated by a blank line.
                await sw.WriteLineAsync(message);
            }
            finally
            {
                Locker.Release();
            }
        }
        catch
        {
            // ignore
        }
    }

    public async Task<string> ClearLogFileAsync()
    {
        await Locker.WaitAsync();

        try
        {
            // Removes both the current and the rotated file. An empty return string means success.
            foreach (var fileName in new[] { _getFileName(), _getOldFileName() })
            {
                if (File.Exists(fileName))
                    File.Delete(fileName);
            }

            return string.Empty;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
        finally
        {
            Locker.Release();
        }
    }

    public string GetFileName()
    {
        return Path.GetFileName(_getFileName());
    }

    public string GetLogFilePath()
    {
        return _getFileName();
    }

    public async Task<(byte[]? Content, string ErrorMessage)> ReadAllBytesAsync()
    {
        await Locker.WaitAsync();

        try
        {
            var fileName = _getFileName();
            if (!File.Exists(fileName))
                return (null, string.Empty);

            // Only the current file is read, not the ".old" copy. The share flags match the
            // writer's so the open does not clash with other handles.
            await using var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var ms = new MemoryStream();
            await fs.CopyToAsync(ms);

            return (ms.ToArray(), string.Empty);
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
        finally
        {
            Locker.Release();
        }
    }

    /// <summary>
    /// A maximum count of 1 makes this an async mutex for all instances.
    /// </summary>
    private static readonly SemaphoreSlim Locker = new(1, 1);
}
