/*
 * Maps world boss identifiers to teleport hints read from JSON, by default from the copy embedded
 * in the assembly. Load accepts only schema version 1 for the Global region with a boss list,
 * checks each row, and fills the dictionary that Lookup reads. Any format problem surfaces as
 * InvalidDataException.
 */
using System.IO;
using System.Text.Json;

namespace DpsMeter.Capture;

/// <summary>Catalogue des téléportations vers les boss mondiaux, chargé depuis une ressource embarquée.</summary>
public sealed class WorldBossTravelCatalog
{
    private readonly Dictionary<int, WorldBossTravelHint> routes;

    private WorldBossTravelCatalog(Dictionary<int, WorldBossTravelHint> routes) => this.routes = routes;

    /// <summary>
    /// An unknown boss identifier yields the default value instead of throwing.
    /// </summary>
    public WorldBossTravelHint? Lookup(int bossId) => routes.GetValueOrDefault(bossId);

    public static WorldBossTravelCatalog LoadDefaultGlobal()
    {
        using Stream stream = typeof(WorldBossTravelCatalog).Assembly.GetManifestResourceStream(
            "DpsMeter.Capture.Data.world-boss-travel-global.json"
        ) ?? throw new InvalidDataException("Catalogue de téléportations Global embarqué introuvable.");
        return Load(stream);
    }

    public static WorldBossTravelCatalog Load(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        Document? document;
        // Parse errors are rewrapped so callers handle one exception type for any bad catalog.
        try { document = JsonSerializer.Deserialize<Document>(stream); }
        catch (JsonException exception) { throw new InvalidDataException("Catalogue de téléportations JSON invalide.", exception); }
        if (document is null || document.SchemaVersion != 1 || document.Region != "Global" || document.Bosses is null)
            throw new InvalidDataException("Format ou région du catalogue de téléportations invalide.");

        var routes = new Dictionary<int, WorldBossTravelHint>();
        foreach (var row in document.Bosses)
        {
            // One invalid row rejects the whole catalog rather than being skipped.
            if (row is null || row.BossId <= 0 || row.TeleportNumber <= 0 ||
                string.IsNullOrWhiteSpace(row.TeleportName) || string.IsNullOrWhiteSpace(row.RegionName))
                throw new InvalidDataException("Destination de téléportation invalide.");
            // TryAdd fails on a repeated identifier: two rows for boss 42 stop the load instead of
            // letting one win.
            if (!routes.TryAdd(row.BossId, new WorldBossTravelHint(row.TeleportNumber, row.TeleportName, row.RegionName)))
                throw new InvalidDataException($"Destination ambiguë pour le boss {row.BossId}.");
        }
        return new WorldBossTravelCatalog(routes);
    }

    private sealed record Document(int SchemaVersion, string Region, List<Row> Bosses);
    private sealed record Row(int BossId, int TeleportNumber, string TeleportName, string RegionName);
}
