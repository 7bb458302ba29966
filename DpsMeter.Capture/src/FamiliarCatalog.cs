/*
 * Loads a familiar catalog from JSON, either the embedded Global resource or any stream, and
 * indexes each definition by its own id and by every NPC code attached to it. Load deserializes
 * into private document classes, checks the header, validates each pet, and then fills two
 * dictionaries that are exposed read-only. Every rejected input surfaces as InvalidDataException,
 * and JSON syntax errors are wrapped the same way.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DpsMeter.Capture;

public sealed record FamiliarDefinition(int Id, string Name, IReadOnlyDictionary<int, int> RequiredSouls, int? MaxLevel)
{
    public int? SoulItemId { get; init; }
}

public sealed class FamiliarCatalog
{
    private readonly IReadOnlyDictionary<int, FamiliarDefinition> byNpcCode;

    public IReadOnlyDictionary<int, FamiliarDefinition> Definitions { get; }

    private FamiliarCatalog(Dictionary<int, FamiliarDefinition> definitions, Dictionary<int, FamiliarDefinition> npcCodes)
    {
        Definitions = new ReadOnlyDictionary<int, FamiliarDefinition>(definitions);
        byNpcCode = new ReadOnlyDictionary<int, FamiliarDefinition>(npcCodes);
    }

    public FamiliarDefinition? LookupById(int id) => Definitions.GetValueOrDefault(id);

    public FamiliarDefinition? LookupByNpcCode(int npcCode) => byNpcCode.GetValueOrDefault(npcCode);

    public static FamiliarCatalog LoadDefaultGlobal()
    {
        using var stream = typeof(FamiliarCatalog).Assembly.GetManifestResourceStream("DpsMeter.Capture.Data.pets-global.json") ?? throw new InvalidDataException("Catalogue de familiers Global embarqué introuvable.");
        return Load(stream);
    }

    public static FamiliarCatalog Load(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        CatalogDocument? document;
        try { document = JsonSerializer.Deserialize<CatalogDocument>(stream); }
        catch (JsonException exception) { throw new InvalidDataException("Catalogue de familiers JSON invalide.", exception); }
        // Only schema version 1 with region "Global" is accepted. A catalog for another region
        // throws even if all of its pets are valid.
        if (document is null || document.SchemaVersion != 1 || document.Region != nameof(PacketProfile.Global) || document.Pets is null)
            throw new InvalidDataException("Format ou région du catalogue de familiers invalide.");

        var definitions = new Dictionary<int, FamiliarDefinition>();
        var npcCodes = new Dictionary<int, FamiliarDefinition>();
        foreach (var pet in document.Pets)
        {
            Validate(pet);
            // The null-forgiving Name, RequiredSouls and NpcCodes rely on Validate above, which
            // throws when any of them is missing.
            var definition = new FamiliarDefinition(pet.Id, pet.Name!, new ReadOnlyDictionary<int, int>(pet.RequiredSouls!), pet.MaxLevel) { SoulItemId = pet.SoulItemId };
            if (!definitions.TryAdd(definition.Id, definition)) throw new InvalidDataException($"Identifiant de familier dupliqué : {definition.Id}.");
            foreach (var code in pet.NpcCodes!)
            {
                // A code repeated for the same familiar is tolerated and simply overwritten. A
                // code claimed by two different familiars throws, because the NPC lookup must
                // resolve to one definition.
                if (npcCodes.TryGetValue(code, out var existing) && existing.Id != definition.Id) throw new InvalidDataException($"Association de familier ambiguë pour le PNJ {code}.");
                npcCodes[code] = definition;
            }
        }
        return new FamiliarCatalog(definitions, npcCodes);
    }

    private static void Validate(PetDocument? pet)
    {
        // The nullable "is <= 0" test is false for null. MaxLevel and SoulItemId are therefore
        // optional, but they must be positive when present.
        if (pet is null || pet.Id <= 0 || string.IsNullOrWhiteSpace(pet.Name) || pet.RequiredSouls is not { Count: > 0 } || pet.NpcCodes is null
            || pet.MaxLevel is <= 0 || pet.SoulItemId is <= 0)
            throw new InvalidDataException("Fiche de familier invalide.");
        // When MaxLevel is set, level keys must stay below it. With MaxLevel 5, keys 0 to 4 pass
        // and 5 throws. Every soul count must be positive.
        foreach (var (level, souls) in pet.RequiredSouls)
            if (level < 0 || souls <= 0 || pet.MaxLevel is int max && level >= max)
                throw new InvalidDataException($"Seuil d'âmes invalide pour le familier {pet.Id}.");
        if (pet.NpcCodes.Any(code => code <= 0))
            throw new InvalidDataException($"Identifiant de PNJ invalide pour le familier {pet.Id}.");
    }

    private sealed class CatalogDocument
    {
        public int SchemaVersion { get; init; }
        public string? Region { get; init; }
        public List<PetDocument>? Pets { get; init; }
    }

    private sealed class PetDocument
    {
        public int Id { get; init; }
        public string? Name { get; init; }
        public Dictionary<int, int>? RequiredSouls { get; init; }
        public int? MaxLevel { get; init; }
        public int? SoulItemId { get; init; }
        public List<int>? NpcCodes { get; init; }
    }
}
