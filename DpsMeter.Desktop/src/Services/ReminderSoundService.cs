/*
 * Chooses and plays embedded WAV sounds for reminder alerts. Select maps each alert to a cue,
 * using the choice ReminderPolicy gives for the event's category and preferences, or the automatic
 * cue from SelectEvent. It then merges a batch into one cue. The PlayAlerts and Preview overloads
 * all end in Preview(cue), which calls the playback delegate. By default that delegate is PlayCue,
 * which loads and caches one SoundPlayer per cue. Preview turns IO, invalid-operation and Win32
 * failures into an onError message. Dispose releases the cached players and their streams, after
 * which Preview does nothing.
 */
using System.ComponentModel;
using System.IO;
using System.Media;
using DpsMeter.Core.Models;
using DpsMeter.Core.Reminders;

namespace DpsMeter.Desktop.Services;

public sealed class ReminderSoundService : IDisposable
{
    /// <summary>
    /// Cache of loaded players keyed by cue. Only PlayCue fills it, so it stays empty when a custom
    /// playback delegate is supplied.
    /// </summary>
    private readonly Dictionary<ReminderSoundCue, SoundPlayer> players = [];
    private readonly Action<ReminderSoundCue> playback;
    private readonly Action<string>? onError;
    private bool disposed;

    public ReminderSoundService(Action<ReminderSoundCue>? playback = null, Action<string>? onError = null)
    {
        // A supplied delegate replaces PlayCue entirely, so no embedded audio is loaded.
        this.playback = playback ?? PlayCue;
        this.onError = onError;
    }

    public static ReminderSoundCue Select(IEnumerable<ReminderAlert> alerts)
        => Select(alerts, null);

    /// <summary>
    /// Distinct cues are collected in a set, so repeats collapse. For example, two Shugo alerts
    /// yield Shugo. A Shugo alert plus a Rift alert yields ShugoAndRift, and adding a reset alert
    /// makes three cues and yields MixedBatch. An empty batch, or one where every cue is None,
    /// returns None.
    /// </summary>
    public static ReminderSoundCue Select(
        IEnumerable<ReminderAlert> alerts,
        IReadOnlyDictionary<string, ReminderSoundChoice>? preferences)
    {
        var selected = new HashSet<ReminderSoundCue>();
        foreach (var alert in alerts)
        {
            var cue = ConfiguredCue(
                ReminderPolicy.SoundChoice(
                    ReminderPolicy.SoundCategory(alert.Event), preferences),
                SelectEvent(alert.Event));
            if (cue == ReminderSoundCue.None) continue;
            // Expanding the combined cue lets a ShugoAndRift alert plus a Rift alert still count
            // as exactly {Shugo, Rift}, giving ShugoAndRift rather than MixedBatch.
            if (cue == ReminderSoundCue.ShugoAndRift)
            {
                selected.Add(ReminderSoundCue.Shugo);
                selected.Add(ReminderSoundCue.Rift);
            }
            else
                selected.Add(cue);
        }
        if (selected.Count == 0) return ReminderSoundCue.None;
        if (selected.Count == 1) return selected.First();
        return selected.Count == 2
            && selected.Contains(ReminderSoundCue.Shugo)
            && selected.Contains(ReminderSoundCue.Rift)
            ? ReminderSoundCue.ShugoAndRift
            : ReminderSoundCue.MixedBatch;
    }

    public void PlayAlerts(
        IReadOnlyList<ReminderAlert> alerts,
        bool enabled,
        bool isDemo,
        IReadOnlyDictionary<string, ReminderSoundChoice>? preferences)
    {
        // Disabled reminders and demo mode stay silent.
        if (enabled && !isDemo)
            Preview(Select(alerts, preferences));
    }

    /// <summary>
    /// Undefined choice values are ignored. The category string picks the automatic cue, and
    /// unknown categories use Default. For example, (Auto, "Rift") plays Rift, while (Horn,
    /// "Shugo") plays WorldBoss.
    /// </summary>
    public void Preview(ReminderSoundChoice choice, string category = "Other")
    {
        if (!Enum.IsDefined(choice)) return;
        Preview(ConfiguredCue(choice, category switch
        {
            "WorldBoss" => ReminderSoundCue.WorldBoss,
            "Shugo" => ReminderSoundCue.Shugo,
            "Rift" => ReminderSoundCue.Rift,
            _ => ReminderSoundCue.Default
        }));
    }

    /// <summary>
    /// Explicit choices override the automatic cue. Auto and any value not listed fall back to it.
    /// </summary>
    private static ReminderSoundCue ConfiguredCue(
        ReminderSoundChoice choice, ReminderSoundCue automatic) => choice switch
    {
        ReminderSoundChoice.Auto => automatic,
        ReminderSoundChoice.None => ReminderSoundCue.None,
        ReminderSoundChoice.Chime => ReminderSoundCue.Shugo,
        ReminderSoundChoice.Portal => ReminderSoundCue.Rift,
        ReminderSoundChoice.Horn => ReminderSoundCue.WorldBoss,
        _ => automatic
    };

    public void PlayAlerts(IReadOnlyList<ReminderAlert> alerts, bool enabled, bool isDemo)
    {
        if (enabled && !isDemo)
            Preview(Select(alerts));
    }

    public void Preview(ReminderSoundCue cue)
    {
        // Disposed instances, None and values outside the enum never reach playback.
        if (disposed || cue == ReminderSoundCue.None || !Enum.IsDefined(cue)) return;
        // Only these three exception types are reported through onError; any other exception
        // propagates to the caller.
        try { playback(cue); }
        catch (Exception error) when (error is IOException or InvalidOperationException or Win32Exception)
        {
            onError?.Invoke($"Son du rappel indisponible : {error.Message}");
        }
    }

    /// <summary>
    /// The cue picks the resource name; for example, WorldBoss loads TelraVik.Audio.world-boss.wav.
    /// Load runs before caching, so an unreadable WAV throws here.
    /// </summary>
    private void PlayCue(ReminderSoundCue cue)
    {
        if (!players.TryGetValue(cue, out var player))
        {
            var kind = cue switch
            {
                ReminderSoundCue.Default => "default",
                ReminderSoundCue.Shugo => "shugo",
                ReminderSoundCue.Rift => "rift",
                ReminderSoundCue.ShugoAndRift => "shugo-rift",
                ReminderSoundCue.WorldBoss => "world-boss",
                ReminderSoundCue.Invasion => "invasion",
                ReminderSoundCue.Arena => "arena",
                ReminderSoundCue.Siege => "siege",
                ReminderSoundCue.Reset => "reset",
                ReminderSoundCue.MixedBatch => "mixed",
                _ => throw new ArgumentOutOfRangeException(nameof(cue))
            };
            var resourceName = $"TelraVik.Audio.{kind}.wav";
            var resource = typeof(ReminderSoundService).Assembly.GetManifestResourceStream(resourceName)
                ?? throw new IOException("Le son embarqué est absent.");
            player = new SoundPlayer(resource);
            // On failure the player and stream are released and nothing is cached, so the next
            // call for the same cue tries loading again.
            try { player.Load(); }
            catch
            {
                player.Dispose();
                resource.Dispose();
                throw;
            }
            players.Add(cue, player);
        }
        player.Play();
    }

    /// <summary>
    /// The checks run in a fixed priority order: world-boss markers first, then stable ids (series
    /// before id), then words in the name. For example, "Boss Invasion" gives WorldBoss because
    /// boss is tested before invasion, and "Shugo Rift" gives ShugoAndRift.
    /// </summary>
    private static ReminderSoundCue SelectEvent(ScheduledGameEvent gameEvent)
    {
        // The "field-boss:" prefix is matched case-insensitively on the id, and on the series id
        // when that is present.
        if (gameEvent.IsWorldBoss || gameEvent.Id.StartsWith("field-boss:", StringComparison.OrdinalIgnoreCase)
            || (gameEvent.SeriesId?.StartsWith("field-boss:", StringComparison.OrdinalIgnoreCase) ?? false))
            return ReminderSoundCue.WorldBoss;
        var stable = SelectStableId(gameEvent.SeriesId);
        if (stable == ReminderSoundCue.None) stable = SelectStableId(gameEvent.Id);
        if (stable != ReminderSoundCue.None) return stable;
        var shugo = HasWord(
            gameEvent.Name, "shugo", "shugos");
        var rift = HasWord(
            gameEvent.Name, "rift", "rifts", "faille", "failles");
        if (shugo && rift) return ReminderSoundCue.ShugoAndRift;
        if (shugo) return ReminderSoundCue.Shugo;
        if (rift) return ReminderSoundCue.Rift;
        if (HasWord(gameEvent.Name, "boss")) return ReminderSoundCue.WorldBoss;
        if (HasWord(gameEvent.Name, "invasion", "invasions")) return ReminderSoundCue.Invasion;
        if (HasWord(gameEvent.Name, "arena", "arène", "arènes")) return ReminderSoundCue.Arena;
        if (HasWord(gameEvent.Name, "siege", "siège", "artifact", "artéfact")) return ReminderSoundCue.Siege;
        if (HasWord(gameEvent.Name, "reset", "réinitialisation")) return ReminderSoundCue.Reset;
        return ReminderSoundCue.Default;
    }

    /// <summary>
    /// Matching is exact after lowercasing. Null or unknown ids give None, which SelectEvent treats
    /// as no match.
    /// </summary>
    private static ReminderSoundCue SelectStableId(string? id) => id?.ToLowerInvariant() switch
    {
        "shugo-festa" => ReminderSoundCue.Shugo,
        "spacetime-rift" => ReminderSoundCue.Rift,
        "invasion" => ReminderSoundCue.Invasion,
        "arena-morning" or "arena-evening" => ReminderSoundCue.Arena,
        "artifact-siege" => ReminderSoundCue.Siege,
        "daily-reset" or "weekly-reset" => ReminderSoundCue.Reset,
        _ => ReminderSoundCue.None
    };

    /// <summary>
    /// Only whole tokens count, compared case-insensitively. "Shugos-Festa" splits into "Shugos"
    /// and "Festa" and matches "shugos", but "Riftwalker" does not match "rift", and "Arene" does
    /// not match "arène".
    /// </summary>
    private static bool HasWord(string name, params string[] words) => name
        .Split([' ', '\t', '-', '(', ')', '·', ':', '/'], StringSplitOptions.RemoveEmptyEntries)
        .Any(word => words.Contains(word, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Calling Dispose again does nothing. The stream PlayCue gave each player is read before the
    /// player is disposed, then disposed as well.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        foreach (var player in players.Values)
        {
            player.Stop();
            var stream = player.Stream;
            player.Dispose();
            stream?.Dispose();
        }
        players.Clear();
    }
}
