/*
 * Allows only one running process per data directory, using a named local mutex that is derived
 * from that directory. A later process learns from IsPrimary that it is not first. Before
 * returning, it sets a named auto-reset event. The first process waits on that event on the thread
 * pool and calls the supplied callback each time it is signalled. Dispose stops the wait before it
 * releases the handles.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DpsMeter.Desktop.Services;

public sealed class SingleInstanceService : IDisposable
{
    private readonly Mutex gate;
    private readonly EventWaitHandle? activation;
    private readonly RegisteredWaitHandle? listener;
    private int disposed;

    public bool IsPrimary { get; }

    public SingleInstanceService(string dataDirectory, Action showExisting)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        ArgumentNullException.ThrowIfNull(showExisting);

        // The path is made full, loses its trailing separator and is upper-cased, so `C:\Data\`
        // and `c:\data` give the same name. Hashing the result gives a name of fixed length with
        // no path separators.
        string normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataDirectory)).ToUpperInvariant();
        string identity = "Local\\VaeMeter." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
        // The mutex is never acquired. Whichever process created it is the primary, and `created`
        // is true only for that process.
        gate = new Mutex(false, identity, out bool created);
        IsPrimary = created;

        if (!IsPrimary)
        {
            try
            {
                using var existing = EventWaitHandle.OpenExisting(identity + ".Show");
                existing.Set();
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // The original process is starting or exiting. Never start a second capture
                // against the same data directory merely because we lost the signalling race.
            }

            return;
        }

        try
        {
            activation = new EventWaitHandle(false, EventResetMode.AutoReset, identity + ".Show");
            // The callback runs on a pool thread for every Set. Checking the disposed flag drops
            // signals that arrive during or after Dispose.
            listener = ThreadPool.RegisterWaitForSingleObject(activation, (_, _) =>
            {
                if (Volatile.Read(ref disposed) == 0)
                {
                    showExisting();
                }
            }, null, Timeout.Infinite, executeOnlyOnce: false);
        }
        catch
        {
            // The handles built so far are released before rethrowing, because the caller never
            // receives an object it could dispose.
            activation?.Dispose();
            gate.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // Only the first call releases anything. Unregistering first keeps the callback from
        // firing on an event that is being disposed.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        listener?.Unregister(null);
        activation?.Dispose();
        gate.Dispose();
    }
}
