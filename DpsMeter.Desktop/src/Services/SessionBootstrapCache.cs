/*
 * Keeps a short-lived JSON copy of the local player, their group roster and optional familiar
 * progress, and replays it into a world state that has no local player yet. Save and RestoreInto
 * both bind the file to the session token from the token delegate. Restore also rejects entries
 * dated in the future or older than twenty seconds by the clock delegate. Save, RestoreInto and
 * Clear all run under one lock. Whenever Save cannot produce a valid entry, it deletes the
 * existing file so an older entry cannot be restored later. ValidEntry checks the entry both
 * before it is written and after it is read.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using DpsMeter.Capture;
using DpsMeter.Core.Models;
using DpsMeter.Core.State;

namespace DpsMeter.Desktop.Services;

public sealed class SessionBootstrapCache
{
    /// <summary>
    /// RestoreInto accepts an entry only if the time from SavedAt to now is between zero and this
    /// value, both ends included.
    /// </summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Size limit for the serialized entry. Save clears the file when the JSON is larger, and
    /// RestoreInto rejects a file that is empty or larger.
    /// </summary>
    private const int MaximumBytes = 64 * 1024;
    private const int MaximumPlayers = 65;
    private const int MaximumMembers = 64;
    private readonly Func<string?> token;
    private readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// Clear takes this lock again from inside Save. Monitor locks are reentrant, so this does not
    /// deadlock.
    /// </summary>
    private readonly object gate = new();

    public SessionBootstrapCache(string dataDir, Func<string?>? token = null,
        Func<DateTimeOffset>? clock = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir);
        FilePath = Path.Combine(Path.GetFullPath(dataDir), "session-bootstrap.json");
        // When no delegates are passed, the token comes from GameSessionFingerprint.Read and the
        // clock is UTC now.
        this.token = token ?? GameSessionFingerprint.Read;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public string FilePath { get; }

    public bool Save(GameWorldSnapshot snapshot, PacketProfile profile,
        FamiliarProgressState? familiarProgress = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        lock (gate)
        {
            string? temporary = null;
            try
            {
                var sessionToken = token();
                // The local player must exist, be a player, have a valid name and a known class.
                // Otherwise the old file is deleted and nothing is written.
                if (!ValidToken(sessionToken) || !Enum.IsDefined(profile)
                    || snapshot.LocalPlayerId is not { } localId
                    || !snapshot.Entities.TryGetValue(localId, out var local)
                    || local.IsPlayer != true || !ValidName(local.Name)
                    || !KnownClass(local.ClassName))
                {
                    Clear();
                    return false;
                }
                CachedGroup? group = null;
                // A roster is kept only if it is the local group, contains the local actor and
                // passes ValidMembers.
                if (snapshot.Group is { IsLocalGroup: true } observed
                    && observed.Members.Count <= MaximumMembers
                    && observed.Members.Any(member => member.ActorId == localId)
                    && ValidMembers(observed.Id, observed.Kind, observed.Members))
                    group = new CachedGroup(observed.Id, observed.Kind,
                        [.. observed.Members]);
                var players = new Dictionary<int, KnownEntity>
                {
                    [localId] = local with { IsBoss = false }
                };
                if (group is not null)
                    foreach (var member in group.Members.Where(member => member.ActorId > 0))
                    {
                        // Each member with a positive id must resolve to a player entity, and its
                        // roster name must match if one is given. One failure drops the whole
                        // group and resets to the local player only, because ValidEntry requires
                        // exactly one player when there is no group.
                        if (!snapshot.Entities.TryGetValue(member.ActorId, out var player)
                            || player.IsPlayer != true || !ValidName(player.Name)
                            || !ValidClass(player.ClassName)
                            || member.Name is not null && member.Name != player.Name)
                        {
                            group = null;
                            players.Clear();
                            players[localId] = local with { IsBoss = false };
                            break;
                        }
                        // IsBoss is forced to false because ValidEntry rejects any cached player
                        // flagged as a boss.
                        players[member.ActorId] = player with { IsBoss = false };
                    }
                // Sorting players by id gives the same order each time for the same set of
                // players.
                var entry = new Entry(1, clock().ToUniversalTime(), profile, sessionToken,
                    localId, [.. players.Values.OrderBy(player => player.Id)], group,
                    familiarProgress?.CreateCheckpoint());
                if (!ValidEntry(entry))
                {
                    Clear();
                    return false;
                }
                var bytes = JsonSerializer.SerializeToUtf8Bytes(entry);
                if (bytes.Length > MaximumBytes)
                {
                    Clear();
                    return false;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                temporary = FilePath + ".tmp." + Guid.NewGuid().ToString("N");
                File.WriteAllBytes(temporary, bytes);
                // The token is read again after writing. If the session changed while saving, the
                // temporary file is never moved into place and the existing cache is deleted.
                if (token() != sessionToken)
                {
                    Clear();
                    return false;
                }
                // Only a fully written temporary file ever replaces the cache file.
                File.Move(temporary, FilePath, overwrite: true);
                return true;
            }
            catch (Exception error) when (CacheFailure(error))
            {
                Clear();
                return false;
            }
            finally
            {
                // This also runs after a successful move. By then the temporary path is gone, so
                // the delete does nothing.
                if (temporary is not null) TryDelete(temporary);
            }
        }
    }

    public bool RestoreInto(GameWorldState world, PacketProfile profile,
        FamiliarProgressState? familiarProgress = null)
    {
        ArgumentNullException.ThrowIfNull(world);
        lock (gate)
        {
            try
            {
                // Restore only applies to a world that has not yet identified its local player.
                if (!Enum.IsDefined(profile) || world.GetSnapshot().LocalPlayerId is not null)
                    return false;
                var currentToken = token();
                if (!ValidToken(currentToken))
                    return false;
                // FileShare.Delete lets Clear remove the file while it is being read. A missing
                // file throws an IOException, which the catch turns into false.
                using var stream = new FileStream(FilePath, FileMode.Open,
                    FileAccess.Read, FileShare.Read | FileShare.Delete);
                if (stream.Length <= 0 || stream.Length > MaximumBytes)
                    return false;
                var bytes = new byte[(int)stream.Length];
                stream.ReadExactly(bytes.AsSpan());
                var entry = JsonSerializer.Deserialize<Entry>(bytes);
                if (entry is null || !ValidEntry(entry) || entry.Profile != profile
                    || entry.SessionToken != currentToken)
                    return false;
                var age = clock().ToUniversalTime() - entry.SavedAt;
                // A third token read catches a session change that happened during the read and
                // parse.
                if (age < TimeSpan.Zero || age > Lifetime || token() != currentToken)
                    return false;
                var familiar = entry.FamiliarProgress;
                // A failed familiar restore returns before the world receives any events.
                if (familiar is not null && familiarProgress is not null
                    && !familiarProgress.RestoreCheckpoint(familiar))
                    return false;
                // Each cached player is replayed as a zero-valued EntityDiscovered event stamped with
                // the save time, and only the local id is flagged.
                foreach (var player in entry.Players)
                    world.Ingest(new CombatEvent(CombatEventKind.EntityDiscovered, entry.SavedAt,
                        player.Id, 0, 0, 0, player.Name, ClassName: player.ClassName,
                        IsPlayer: true,
                        IsLocalPlayer: player.Id == entry.LocalPlayerId));
                // The roster is ingested after the player discoveries and marked complete.
                if (entry.Group is { } group)
                    world.Ingest(new GroupRosterObserved(entry.SavedAt, group.Id,
                        group.Kind, group.Members, IsComplete: true));
                return true;
            }
            catch (Exception error) when (CacheFailure(error))
            {
                return false;
            }
        }
    }

    public void Clear()
    {
        lock (gate)
        {
            TryDelete(FilePath);
        }
    }

    /// <summary>
    /// ValidEntry requires version 1 and at least one player, with at most MaximumPlayers. Every
    /// player needs a positive id, must not be a boss, must have a valid name and class, and must
    /// have a unique id. The local player must be present with a known class.
    /// </summary>
    private static bool ValidEntry(Entry entry) =>
        entry is
        {
            Version: 1,
            Players: [_, ..] players
        } && entry.SavedAt != default
        && Enum.IsDefined(entry.Profile) && ValidToken(entry.SessionToken)
        && entry.LocalPlayerId > 0
        && players.Length <= MaximumPlayers
        && players.All(player => player is
        {
            Id: > 0,
            IsPlayer: true,
            IsBoss: false
        } && ValidName(player.Name) && ValidClass(player.ClassName))
        && players.Select(player => player.Id).Distinct().Count() == players.Length
        && players.SingleOrDefault(player => player.Id == entry.LocalPlayerId) is
        { } local && KnownClass(local.ClassName)
        && (entry.FamiliarProgress is not { } familiarProgress
            || entry.Profile == PacketProfile.Global
            && familiarProgress.IsValid()
            && familiarProgress.ActorId == entry.LocalPlayerId
            && familiarProgress.CharacterName == local.Name
            && familiarProgress.ObservedAt <= entry.SavedAt)
        && (entry.Group is not { } group
            ? players.Length == 1
            : group.Members is not null
            && ValidMembers(group.Id, group.Kind, group.Members)
            && group.Members.Any(member => member.ActorId == entry.LocalPlayerId)
            && group.Members.Where(member => member.ActorId > 0).Select(member => member.ActorId)
                .ToHashSet() is { } ids
            && !players.Any(player => !ids.Contains(player.Id))
            && group.Members.All(member => member.ActorId == 0 || players.Any(player =>
                player.Id == member.ActorId
                && (member.Name is null || member.Name == player.Name))));

    /// <summary>
    /// ValidMembers requires each subgroup and slot pair to be unique. For example, two members at
    /// subgroup 1, slot 3 fail. Subgroup must be 0 to 8, slot 1 to 8, and actor id zero or more.
    /// </summary>
    private static bool ValidMembers(long id, GroupKind kind,
        IReadOnlyList<GroupMember> members) =>
        id >= 0 && Enum.IsDefined(kind) && members.Count is > 0 and <= MaximumMembers
        && members.All(member => member is
        {
            ActorId: >= 0,
            Subgroup: >= 0 and <= 8,
            Slot: >= 1 and <= 8
        } && ValidName(member.Name) && ValidClass(member.ClassName))
        && members.Select(member => (member.Subgroup, member.Slot)).Distinct().Count() == members.Count;

    /// <summary>
    /// KnownClass is stricter than ValidClass: it also rejects null, whitespace and the literal
    /// "Inconnue".
    /// </summary>
    private static bool KnownClass(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value != "Inconnue" && ValidClass(value);

    /// <summary>
    /// A null class passes. Otherwise the class must be 1 to 64 characters and not only whitespace,
    /// with MaximumMembers reused as the length cap.
    /// </summary>
    private static bool ValidClass(string? value) =>
        value is null || value.Length is > 0 and <= MaximumMembers
        && !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// A token must be non-blank and at most 1024 characters.
    /// </summary>
    private static bool ValidToken(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 1024;

    /// <summary>
    /// A name is limited to 72 UTF-8 bytes. Letters and digits may appear anywhere, but dashes and
    /// spaces only after the first letter, and there must be at least one letter. For example,
    /// "Ana-1" passes, while "-Ana" and "123" fail.
    /// </summary>
    private static bool ValidName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || Encoding.UTF8.GetByteCount(value) > 72)
            return false;
        var hasLetter = false;
        foreach (var character in value.EnumerateRunes())
        {
            if (Rune.IsLetter(character))
                hasLetter = true;
            else if (!Rune.IsDigit(character) && (!hasLetter
                || Rune.GetUnicodeCategory(character) is not
                (System.Globalization.UnicodeCategory.DashPunctuation
                 or System.Globalization.UnicodeCategory.SpaceSeparator)))
                return false;
        }
        return hasLetter;
    }

    /// <summary>
    /// These exception types count as cache failures and lead to false. Any other exception
    /// propagates to the caller.
    /// </summary>
    private static bool CacheFailure(Exception error) =>
        error is IOException or UnauthorizedAccessException or JsonException
        or NotSupportedException or ArgumentException or InvalidOperationException;

    /// <summary>
    /// TryDelete silently ignores cache-failure exceptions.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception error) when (CacheFailure(error))
        {
        }
    }

    /// <summary>
    /// Entry is the persisted JSON shape. ValidEntry accepts only Version 1.
    /// </summary>
    private sealed record Entry(int Version, DateTimeOffset SavedAt,
        PacketProfile Profile, string SessionToken, int LocalPlayerId,
        KnownEntity[] Players, CachedGroup? Group,
        FamiliarProgressCheckpoint? FamiliarProgress = null);

    private sealed record CachedGroup(long Id, GroupKind Kind, GroupMember[] Members);
}
