/*
 * Decides which combatants the meter shows and the French labels describing that choice. Resolve
 * first works out the local player's id from a chain of sources, then turns DisplayFilter into a
 * concrete mode. It picks the participant ids that mode allows and returns a filtered copy of the
 * snapshot, together with badge, description and empty-state text. "Tous" leaves the participants
 * unfiltered.
 */
using DpsMeter.Core.Models;
using DpsMeter.Core.State;

namespace DpsMeter.Desktop.Presentation;

/// <summary>
/// LocalPlayerId is null when no source identifies the local player.
/// </summary>
public sealed record PlayerScope(
    CombatSnapshot Snapshot,
    int? LocalPlayerId,
    string Badge,
    string Description,
    string EmptyMessage);

public static class ScopeProjection
{
    public static PlayerScope Resolve(CombatSnapshot snapshot, AppSettings settings, GameWorldSnapshot world, bool demo)
    {
        // Priority order: the world's id, then a participant flagged as local, then a positive
        // settings id, then, in demo only, the first participant MeterProjection confirms as a
        // player.
        var self = world.LocalPlayerId
            ?? snapshot.Participants.FirstOrDefault(p => p.IsLocalPlayer)?.Id;
        self ??= settings.LocalPlayerId > 0 ? settings.LocalPlayerId : null;
        self ??= demo ? snapshot.Participants.FirstOrDefault(MeterProjection.IsConfirmedPlayer)?.Id : null;

        var filter = settings.DisplayFilter;
        // Only a group flagged as the local one counts; any other observed group is treated as no
        // group.
        var group = world.Group is { IsLocalGroup: true } observed ? observed : null;
        // Demo mode turns Auto into Tous before normal Auto resolution runs.
        if (filter == "Auto" && demo)
            filter = "Tous";
        // Auto resolves to Raid for a raid, Groupe for other group kinds, and Soi when there is no
        // local group.
        if (filter == "Auto")
            filter = group is not null
                ? group.Kind == GroupKind.Raid ? "Raid" : "Groupe"
                : "Soi";

        IEnumerable<int>? selected = null;
        string badge;
        string description;
        string empty;
        // Any unrecognized filter string, including "Soi", takes the default branch.
        switch (filter)
        {
            case "Tous":
                badge = "TOUS";
                description = "Tous les joueurs reconnus dans les événements observés.";
                empty = "En attente d'événements";
                break;

            case "Selection":
                selected = settings.SelectedPlayerIds;
                badge = "SÉLECTION";
                description = "Sélection manuelle ; cette liste ne confirme pas l'appartenance au groupe du jeu.";
                empty = "Votre sélection affichée est vide";
                break;

            case "Groupe":
                // Inside a raid, Groupe keeps only members in the same subgroup as self. With no
                // local group, nobody is selected.
                selected = group is null
                    ? []
                    : group.Kind == GroupKind.Raid
                    ? group.Members.Where(m =>
                        m.Subgroup == group.Members.FirstOrDefault(x => x.ActorId == self)?.Subgroup)
                        .Select(m => m.ActorId)
                    : group.Members.Select(m => m.ActorId);
                badge = "GROUPE";
                description = "Membres du groupe observés dans les paquets du jeu.";
                empty = group is null ? "En attente du groupe du jeu" : "En attente d'événements du groupe";
                break;

            case "Raid":
                selected = group is { Kind: GroupKind.Raid } raid
                    ? raid.Members.Select(m => m.ActorId)
                    : [];
                badge = "RAID";
                description = "Membres du raid observés dans les paquets du jeu.";
                empty = "En attente d'événements du raid";
                break;

            default:
                // Without an identified player, the selection is empty, so nobody is shown.
                selected = self is null ? [] : [self.Value];
                badge = self is not null ? "SOI" : "IDENTIFICATION";
                description = self is not null
                    ? "Votre personnage identifié dans les événements du jeu."
                    : "Le prochain paquet d'identification du personnage sera utilisé automatiquement.";
                empty = self is not null
                    ? "En attente de votre prochain combat"
                    : "En attente d'identification du personnage";
                break;
        }

        // selected stays null only for Tous, which keeps every participant.
        if (selected is not null)
        {
            var selectedSet = selected.ToHashSet();
            // For Groupe and Raid, the local player stays visible even if absent from the
            // membership list; Selection does not get this addition.
            if (filter is "Groupe" or "Raid" && self is not null)
                selectedSet.Add(self.Value);
            // The with expression yields a new snapshot, leaving the caller's instance unchanged.
            snapshot = snapshot with
            {
                Participants = snapshot.Participants
                    .Where(p => selectedSet.Contains(p.Id)).ToArray()
            };
        }

        return new PlayerScope(snapshot, self, badge, description, empty);
    }
}
