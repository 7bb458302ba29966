/*
 * Resolves game ids from captured packets into display names, job classes and effect categories,
 * using lookup tables read from JSON. The interface gives fallback bodies for its optional
 * members, so an implementation must supply only names and the effect and boss tests. The record
 * fills every table through init properties during deserialization. It answers each query with a
 * dictionary or set lookup that falls back to a placeholder label or to the input id. Lookups
 * keyed by skill id first shorten that id with Compact, while effect, entity and map lookups use
 * the raw code.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DpsMeter.Capture;

public interface IProtocolCatalog
{
    string SkillName(uint skillId);
    string EntityName(int code);
    bool IsHealingEffect(uint effectId, bool periodic, PacketProfile profile);
    bool IsSupportEffect(uint effectId, bool periodic, PacketProfile profile);
    bool IsDebuff(int effectId);
    bool IsBoss(int entityCode);
    uint PeriodicSkill(uint effectId) => effectId;
    string? SkillClass(uint skillId) => null;
    string EffectName(int effectId) => $"Effet #{effectId}";
    uint ReportSkill(uint skillId) => skillId;
    bool TryFieldBoss(int packetCode, int region, out int entityCode) { entityCode = 0; return false; }
    ProtocolMap? Map(int code) => null;
    /// <summary>
    /// ProtocolCatalog does not override this, so this body answers for it too. Only in the Global
    /// profile does the one listed effect id map to a nonzero abnormal effect id; any other input
    /// yields 0 and false.
    /// </summary>
    bool TryPeriodicAbsorptionEffect(uint effectId, PacketProfile profile, out int abnormalEffectId)
    {
        abnormalEffectId = profile == PacketProfile.Global && effectId == 1873000211 ? 187300021 : 0;
        return abnormalEffectId != 0;
    }
}

public sealed record ProtocolMap(string? Name, string? Event, string? Type, string? Dungeon);

public sealed record ProtocolCatalog : IProtocolCatalog
{
    public Dictionary<uint, string> Skills { get; init; } = [];
    public Dictionary<int, string> Entities { get; init; } = [];
    public HashSet<uint> DirectHealingEffects { get; init; } = [];
    public HashSet<uint> PeriodicHealingEffects { get; init; } = [];
    public HashSet<uint> DirectSupportEffects { get; init; } = [];
    public HashSet<uint> PeriodicSupportEffects { get; init; } = [];
    public HashSet<int> Debuffs { get; init; } = [];
    public HashSet<int> Bosses { get; init; } = [];
    public Dictionary<uint, uint> PeriodicSkills { get; init; } = [];
    public Dictionary<int, string> EffectNames { get; init; } = [];
    public Dictionary<uint, int> SkillJobs { get; init; } = [];
    public Dictionary<uint, uint> SkillReports { get; init; } = [];
    public Dictionary<int, int> FieldBossPacketCodes { get; init; } = [];
    public Dictionary<int, int> FieldBossRegions { get; init; } = [];
    public Dictionary<int, ProtocolMap> Maps { get; init; } = [];
    public Dictionary<string, int[]> MapEvents { get; init; } = [];

    /// <summary>
    /// Drops trailing decimal digits until at most eight remain, so longer ids share the entry of
    /// their leading digits; e.g. 1234567890 becomes 123456789, then 12345678. Ids of 99,999,999 or
    /// less pass through unchanged.
    /// </summary>
    static uint Compact(uint code)
    {
        while (code > 99_999_999)
            code /= 10;

        return code;
    }

    /// <summary>
    /// On a miss the label shows the original id, not the shortened key.
    /// </summary>
    public string SkillName(uint skillId) => Skills.GetValueOrDefault(Compact(skillId), $"Sort #{skillId}");
    /// <summary>
    /// The lookup uses the compacted id, but an unmapped skill comes back as the original id
    /// unchanged.
    /// </summary>
    public uint ReportSkill(uint skillId) => SkillReports.GetValueOrDefault(Compact(skillId), skillId);
    public uint PeriodicSkill(uint effectId) => PeriodicSkills.GetValueOrDefault(effectId, effectId);
    public string EffectName(int effectId) => EffectNames.GetValueOrDefault(effectId, $"Effet #{effectId}");
    /// <summary>
    /// A skill with no job entry reads as -1 and so yields null, as does any job number outside 0
    /// to 7.
    /// </summary>
    public string? SkillClass(uint skillId) => SkillJobs.GetValueOrDefault(Compact(skillId), -1) switch
    {
        0 => "Gladiateur",
        1 => "Templier",
        2 => "Rôdeur",
        3 => "Assassin",
        4 => "Sorcier",
        5 => "Clerc",
        6 => "Spiritualiste",
        7 => "Aède",
        _ => null
    };
    public string EntityName(int code) => Entities.GetValueOrDefault(code, $"Entité #{code}");
    public bool IsHealingEffect(uint effectId, bool periodic, PacketProfile profile)
        => (periodic ? PeriodicHealingEffects : DirectHealingEffects).Contains(effectId);
    public bool IsSupportEffect(uint effectId, bool periodic, PacketProfile profile)
        => (periodic ? PeriodicSupportEffects : DirectSupportEffects).Contains(effectId);
    public bool IsDebuff(int effectId) => Debuffs.Contains(effectId);

    /// <summary>
    /// An entity listed in Bosses is still rejected when it is one of the fixed codes in
    /// IsTrainingTarget.
    /// </summary>
    public bool IsBoss(int entityCode)
        => Bosses.Contains(entityCode) && !IsTrainingTarget(entityCode);

    static bool IsTrainingTarget(int entityCode) => entityCode switch
    {
        2090773 or 2300229 or 2300919 or 2310229 or 2310919 or 2320229 or 2320919
            or 2400032 or 2400035 or 2500075 or 2500076 => true,
        _ => false
    };

    public ProtocolMap? Map(int code) => Maps.GetValueOrDefault(code);
    /// <summary>
    /// Both tables are keyed by packet code, and a missing region entry reads as 0, so in that case
    /// only region 0 matches. When the code is found but the region differs, the method returns
    /// false, yet entityCode still holds the looked-up value.
    /// </summary>
    public bool TryFieldBoss(int packetCode, int region, out int entityCode)
        => FieldBossPacketCodes.TryGetValue(packetCode, out entityCode) && FieldBossRegions.GetValueOrDefault(packetCode) == region;

    public static ProtocolCatalog Load(string path)
    {
        var json = File.ReadAllText(path);
        // A JSON literal null deserializes to null and is turned into this exception; a missing
        // file or malformed JSON throws from the read or deserialize call instead.
        return JsonSerializer.Deserialize<ProtocolCatalog>(json) ?? throw new InvalidDataException("Catalogue JSON vide.");
    }

    public static ProtocolCatalog LoadDefaultGlobal()
    {
        // The embedded resource is preferred; only when the assembly lacks it does the method read
        // the file from a data folder under the application's base directory.
        using var stream = typeof(ProtocolCatalog).Assembly.GetManifestResourceStream("DpsMeter.Capture.Data.catalog-global.json");
        return stream is null
            ? Load(Path.Combine(AppContext.BaseDirectory, "data", "catalog-global.json"))
            : JsonSerializer.Deserialize<ProtocolCatalog>(stream) ?? throw new InvalidDataException("Catalogue JSON embarqué vide.");
    }
}
