using System.Text.Json;
using System.Text.Json.Serialization;
using DpsMeter.Core.Models;

namespace DpsMeter.Core.Storage;

public sealed class JsonRepository
{
    /// <summary>
    /// Gates are shared by all instances and picked by hashing the full path, so two different
    /// paths can land on the same gate; that only serializes them, it never lets one file run
    /// unguarded.
    /// </summary>
    private static readonly SemaphoreSlim[] CommitGates = Enumerable.Range(0, 64).Select(_ => new SemaphoreSlim(1, 1)).ToArray();
    /// <summary>
    /// History work is serialized per root across all instances, so a save-then-prune cannot
    /// interleave with another prune or a clear of the same folder.
    /// </summary>
    private static readonly SemaphoreSlim[] HistoryGates = Enumerable.Range(0, 64).Select(_ => new SemaphoreSlim(1, 1)).ToArray();
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
    private readonly string root;

    public JsonRepository(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        // The root is made absolute once so the gate hash and every combined path stay stable if
        // the working directory changes later.
        this.root = Path.GetFullPath(root);
    }

    public async Task SaveCombatAsync(CombatSnapshot combat, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(combat);
        // Validation runs before taking the gate, so an invalid snapshot never holds up other
        // history writers or leaves a file behind.
        CombatValidation.RequireValid(combat);
        var gate = HistoryGate();
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await WriteAtomicAsync(Path.Combine(root, "combats", $"{combat.Id:N}.json"), combat, cancellationToken).ConfigureAwait(false);
            // Settings are reread on every save, so a change to the cleanup flag or limit applies
            // to the very next combat without restarting.
            var settings = await LoadSettingsAsync(cancellationToken).ConfigureAwait(false);
            if (settings.AutomaticHistoryCleanup)
                await PruneCombatsLockedAsync(settings.HistoryLimit, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<IReadOnlyList<CombatSnapshot>> LoadCombatsAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var folder = Path.Combine(root, "combats");
        if (!Directory.Exists(folder)) return [];

        var combats = new List<CombatSnapshot>();
        foreach (var file in Directory.EnumerateFiles(folder, "*.json"))
        {
            // One unreadable or invalid file is skipped so the rest of the history still loads;
            // cancellation is not in the filter and still propagates.
            try { combats.Add(await ImportCombatAsync(file, cancellationToken).ConfigureAwait(false)); }
            catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException or UnauthorizedAccessException) { }
        }
        // Newest first by StartedAt; files with the same StartedAt keep no defined order here.
        return [.. combats.OrderByDescending(c => c.StartedAt)];
    }

    // Keeps the newest maximumCount combats; it is a retention policy, not an arbitrary deletion request.
    public async Task<int> PruneCombatsAsync(int maximumCount, CancellationToken cancellationToken = default)
    {
        // A limit of zero would delete the whole history, which is the job of ClearCombatsAsync,
        // so the smallest retention is one combat.
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumCount, 1);
        var gate = HistoryGate();
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await PruneCombatsLockedAsync(maximumCount, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    // Explicit removal of the whole history store, without any retention policy.
    public async Task<int> ClearCombatsAsync(CancellationToken cancellationToken = default)
    {
        var gate = HistoryGate();
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var removed = 0;
            foreach (var path in OwnedHistoryFiles())
                if (await DeleteHistoryFileAsync(path, cancellationToken).ConfigureAwait(false)) removed++;
            return removed;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Uses the same case-insensitive hash as the file gates, so roots differing only in letter
    /// case share one history gate.
    /// </summary>
    private SemaphoreSlim HistoryGate()
        => HistoryGates[(uint)StringComparer.OrdinalIgnoreCase.GetHashCode(root) % HistoryGates.Length];

    // The repository owns only combats/{uuid}.json. Any other file, including
    // a user-entered destination or settings.json, is never a delete target.
    private IReadOnlyList<string> OwnedHistoryFiles()
    {
        var folder = Path.Combine(root, "combats");
        // A combats folder that is itself a link yields nothing, so neither pruning nor clearing
        // ever deletes through it.
        if (!Directory.Exists(folder) || (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
            return [];
        // The store never follows a link. A planted combats/{uuid}.json symlink
        // may point outside this repository, so removal must ignore it rather
        // than deleting its target.
        return [.. Directory.EnumerateFiles(folder, "*.json", SearchOption.TopDirectoryOnly)
            .Where(path => Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "N", out _) &&
                (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)];
    }

    // Runs only under the history gate. Each file is represented by a bounded
    // leading prefix; files whose header cannot be read are skipped instead of
    // forcing all snapshots into memory.
    private async Task<int> PruneCombatsLockedAsync(int maximumCount, CancellationToken cancellationToken)
    {
        var entries = new List<(string Path, DateTimeOffset StartedAt)>();
        foreach (var path in OwnedHistoryFiles())
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await using var stream = await OpenSnapshotReaderAsync(path, cancellationToken).ConfigureAwait(false);
                // Only the first 8 KiB is read; a file whose Id or StartedAt lies beyond that
                // point returns no header and is kept, never deleted.
                var header = new byte[8 * 1024];
                var read = await stream.ReadAsync(header, cancellationToken).ConfigureAwait(false);
                var recorded = ReadHistoryHeader(header.AsSpan(0, read));
                // Retention is identity based, not merely extension based. A
                // copied/corrupt file named {uuid}.json with another Id is skipped.
                if (recorded is { } entry &&
                    Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "N", out var fileId) &&
                    entry.Id == fileId)
                    entries.Add((path, entry.StartedAt));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        }

        // The name sort gives a total order for equal timestamps.
        var removed = 0;
        // Entries are ranked newest first and all past the first maximumCount are deleted; with 12
        // entries and a limit of 10, the two oldest go.
        foreach (var candidate in entries.OrderByDescending(entry => entry.StartedAt).ThenBy(entry => entry.Path, StringComparer.OrdinalIgnoreCase).Skip(maximumCount))
            if (await DeleteHistoryFileAsync(candidate.Path, cancellationToken).ConfigureAwait(false)) removed++;
        return removed;
    }

    // Reads the Id and StartedAt string members from the header prefix;
    // returns null unless both are found and parse.
    private static (Guid Id, DateTimeOffset StartedAt)? ReadHistoryHeader(ReadOnlySpan<byte> header)
    {
        // The reader sees a truncated buffer as final data, so a cut-off token ends Read with a
        // JsonException, which the caller treats as an unreadable file.
        var reader = new Utf8JsonReader(header);
        Guid? id = null;
        DateTimeOffset? startedAt = null;
        while (reader.Read())
        {
            if (reader.TokenType != JsonTokenType.PropertyName) continue;
            // Member names are matched case-sensitively even though the full deserializer ignores
            // case, so a file using "id" is never pruned.
            var idMember = reader.ValueTextEquals("Id"u8);
            var dateMember = reader.ValueTextEquals("StartedAt"u8);
            // The member flags are taken before advancing to the value, because after Read the
            // reader points at the value, not the name.
            if (!reader.Read()) break;
            if (reader.TokenType == JsonTokenType.String && idMember && reader.TryGetGuid(out var storedId))
                id = storedId;
            if (reader.TokenType == JsonTokenType.String && dateMember && reader.TryGetDateTimeOffset(out var storedStartedAt))
                startedAt = storedStartedAt;
            // Returns as soon as both members are found, so the rest of the prefix is never
            // parsed.
            if (id is { } owningId && startedAt is { } instant)
                return (owningId, instant);
        }
        return null;
    }

    // Takes the same per-file gate as reading and atomic replacement, so
    // history removal cannot race a rename and resurrect a superseded file.
    private static async Task<bool> DeleteHistoryFileAsync(string path, CancellationToken cancellationToken)
    {
        var gate = FileGate(path);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A file already removed, for example by a concurrent clear, counts as not removed
            // instead of failing.
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }
        finally
        {
            gate.Release();
        }
    }

    public Task SaveSettingsAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Settings are normalized before writing, so the file only ever holds values that
        // LoadSettingsAsync would also produce.
        return WriteAtomicAsync(Path.Combine(root, "settings.json"), settings.Normalize(), cancellationToken);
    }

    public async Task<AppSettings> LoadSettingsAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var path = Path.Combine(root, "settings.json");
        try
        {
            await using var stream = await OpenSnapshotReaderAsync(path, cancellationToken).ConfigureAwait(false);
            return (await JsonSerializer.DeserializeAsync<AppSettings>(stream, Options, cancellationToken).ConfigureAwait(false) ?? new AppSettings())
                .Normalize();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { return new AppSettings(); }
    }

    public Task ExportCombatAsync(string path, CombatSnapshot combat, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(combat);
        // An export may target any path; it goes through the same atomic write but is never listed
        // as an owned history file.
        return WriteAtomicAsync(Path.GetFullPath(path), combat, cancellationToken);
    }

    public async Task<CombatSnapshot> ImportCombatAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        await using var stream = await OpenSnapshotReaderAsync(path, cancellationToken).ConfigureAwait(false);
        var combat = await JsonSerializer.DeserializeAsync<CombatSnapshot>(stream, Options, cancellationToken).ConfigureAwait(false);
        // Imported files are held to the same validation as saved ones, so a file that
        // deserializes to null or fails validation throws.
        CombatValidation.RequireValid(combat);
        return combat;
    }

    private static SemaphoreSlim FileGate(string path)
        => CommitGates[(uint)StringComparer.OrdinalIgnoreCase.GetHashCode(Path.GetFullPath(path)) % CommitGates.Length];

    // The reader holds the same gate as the writer's commit while opening the
    // file, so it never opens a half-replaced file.
    private static async Task<FileStream> OpenSnapshotReaderAsync(string path, CancellationToken cancellationToken)
    {
        var gate = FileGate(path);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The gate is released once the handle is open; FileShare.Delete lets a later replace
            // or delete go ahead while this stream still reads the old content.
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        }
        finally
        {
            gate.Release();
        }
    }

    private static async Task WriteAtomicAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A random suffix keeps concurrent writers of one path off each other's temporary file,
        // and CreateNew fails rather than reuse an existing one.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, value, Options, cancellationToken).ConfigureAwait(false);
                // Serialization finishes and the stream closes before the gate is taken, so slow
                // JSON writing never blocks readers of the target.
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // A pending temporary left by cancellation is cleaned by finally.
            cancellationToken.ThrowIfCancellationRequested();
            var commitGate = FileGate(path);
            await commitGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // A cancelled request can be withdrawn while queued for the
                // per-file gate. From here on, File.Replace/Move is the single
                // point of no return.
                cancellationToken.ThrowIfCancellationRequested();
                // File.Replace needs an existing target, so the first write of a path uses Move
                // instead.
                if (File.Exists(path))
                    File.Replace(temporary, path, null);
                else
                    File.Move(temporary, path);
            }
            finally
            {
                commitGate.Release();
            }
        }
        finally
        {
            // After a successful replace or move the temporary no longer exists, so this only
            // removes leftovers from a failure or cancellation.
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }
}
