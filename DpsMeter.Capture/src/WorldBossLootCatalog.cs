/*
 * Maps boss ids to a region id and loot grade, loaded from embedded or supplied JSON. Load
 * validates every row and throws InvalidDataException on the first problem, so a catalog is either
 * complete or not built. Lookup returns null for unknown ids.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using DpsMeter.Core.Models;

namespace DpsMeter.Capture;

public sealed record WorldBossLootInfo(int RegionId, BossLootGrade Grade);

public sealed class WorldBossLootCatalog
{
    private readonly Dictionary<int, WorldBossLootInfo> bosses;

    private WorldBossLootCatalog(Dictionary<int, WorldBossLootInfo> bosses) => this.bosses = bosses;

    public WorldBossLootInfo? Lookup(int bossId) => bosses.GetValueOrDefault(bossId);

    public static WorldBossLootCatalog LoadDefaultGlobal()
    {
        using var stream = typeof(WorldBossLootCatalog).Assembly
            .GetManifestResourceStream("DpsMeter.Capture.Data.world-boss-loot-global.json")
            ?? throw new InvalidDataException("Catalogue de butin des boss Global embarqué introuvable.");
        return Load(stream);
    }

    public static WorldBossLootCatalog Load(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        Document? document;
        try
        {
            document = JsonSerializer.Deserialize<Document>(stream);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Catalogue de butin des boss JSON invalide.", ex);
        }
        // The document must be schema 1, Region "Global", and hold at most 1000 rows.
        if (document is null || document.SchemaVersion != 1 || document.Region != "Global" ||
            document.Bosses is null || document.Bosses.Count > 1000)
            throw new InvalidDataException("Format ou région du catalogue de butin invalide.");
        var bosses = new Dictionary<int, WorldBossLootInfo>();
        foreach (var row in document.Bosses)
        {
            // Enum.TryParse also accepts numeric strings such as "1". Requiring the grade text to
            // equal the enum name rejects these, and IsDefined rejects undefined values.
            if (row is null || row.BossId <= 0 || row.RegionId is not (20 or 1010 or 1110) ||
                !Enum.TryParse<BossLootGrade>(row.Grade, out var grade) || !Enum.IsDefined(grade) ||
                Enum.GetName(grade) != row.Grade)
                throw new InvalidDataException("Grade de butin ou région de boss invalide.");
            // A duplicated boss id throws instead of letting one row silently override another.
            if (!bosses.TryAdd(row.BossId, new WorldBossLootInfo(row.RegionId, grade)))
                throw new InvalidDataException($"Butin ambigu pour le boss {row.BossId}.");
        }
        return new WorldBossLootCatalog(bosses);
    }

    private sealed record Document(int SchemaVersion, string Region, List<Row>? Bosses);
    private sealed record Row(int BossId, int RegionId, string Grade);
}
