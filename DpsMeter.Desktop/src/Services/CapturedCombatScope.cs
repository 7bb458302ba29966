using DpsMeter.Core.Models;
using DpsMeter.Core.State;

namespace DpsMeter.Desktop.Services;

/// <summary>Filtre runtime des observations en respectant le périmètre appris.</summary>
internal sealed class CapturedCombatScope
{
    private readonly AppSettings settings;
    private readonly GameWorldSnapshot world;
    private readonly bool allPlayers;
    private readonly HashSet<int> players;

    public CapturedCombatScope(AppSettings settings, GameWorldSnapshot world)
    {
        this.settings = settings;
        this.world = world;
        // "Tous" is matched exactly. It makes Includes accept every event, while HasPlayerSource
        // still needs an own actor or a flagged player.
        allPlayers = settings.DisplayFilter == "Tous";
        players = ResolvePlayers(settings, world);
    }

    /// <summary>
    /// The identity learned by the world snapshot takes precedence over the configured one.
    /// </summary>
    public int LocalPlayerId => world.LocalPlayerId ?? settings.LocalPlayerId;

    /// <summary>Indique si un acteur connu est un monstre/PNJ.</summary>
    /// <returns><c>true</c> seulement si le modèle du monde classe l'acteur hors
    /// des joueurs.</returns>
    public bool IsNpc(int actor)
        => world.Entities.TryGetValue(actor, out KnownEntity? entity) &&
           entity.IsPlayer is false;

    /// <summary>Retourne vrai si l'observation ou ses acteurs propres entrent dans le périmètre demandé.</summary>
    public bool Includes(
        CombatEvent observation,
        IReadOnlyDictionary<int, int> summonOwners)
        => allPlayers ||
           observation.Kind is CombatEventKind.Death or CombatEventKind.HealthUpdated
               or CombatEventKind.CombatStarted or CombatEventKind.CombatEnded
               or CombatEventKind.EntityDiscovered ||
           IsOwn(observation.ActorId, summonOwners) ||
           IsOwn(observation.TargetId, summonOwners) ||
           observation.OwnerId > 0 && players.Contains(observation.OwnerId);

    /// <summary>Accepte une source locale ou une invocation appartenant à un joueur sélectionné.</summary>
    public bool HasPlayerSource(
        CombatEvent observation,
        IReadOnlyDictionary<int, int> summonOwners)
        => IsOwn(observation.ActorId, summonOwners) ||
           observation.OwnerId > 0 && players.Contains(observation.OwnerId) ||
           allPlayers && observation.IsPlayer == true;

    /// <summary>Remonte les liens d'invocation jusqu'à un joueur du périmètre.</summary>
    private bool IsOwn(int actor, IReadOnlyDictionary<int, int> owners)
    {
        // The walk follows at most 8 ownership hops, so a cycle in the owners map cannot loop
        // forever, and an id of zero or less stops it. Example: summon 501 owned by 500, which is
        // owned by selected player 42, matches on the third check.
        for (int depth = 0; actor > 0 && depth < 8; depth++)
        {
            if (players.Contains(actor)) return true;
            // The owner replaces actor for the next check, and an id with no owner entry ends the
            // walk.
            if (!owners.TryGetValue(actor, out actor)) break;
        }
        return false;
    }

    /// <summary>Convertit le filtre utilisateur en identités réelles à observer.</summary>
    /// <returns>Pour le groupe, uniquement les membres déjà appris par le moteur.</returns>
    private static HashSet<int> ResolvePlayers(
        AppSettings settings,
        GameWorldSnapshot world)
    {
        if (settings.DisplayFilter == "Tous")
            return world.Entities.Values.Where(entity => entity.IsPlayer == true)
                .Select(entity => entity.Id).ToHashSet();
        // Explicit selection drops ids of zero or less.
        if (settings.DisplayFilter == "Selection")
            return settings.SelectedPlayerIds.Where(id => id > 0).ToHashSet();

        // Default scope is the local player plus the members of a local group. An unresolved local
        // id of zero or less adds nothing.
        HashSet<int> result = [];
        int localId = world.LocalPlayerId ?? settings.LocalPlayerId;
        if (localId > 0) result.Add(localId);
        if (world.Group is { IsLocalGroup: true } group)
            result.UnionWith(group.Members
                .Where(member => member.ActorId > 0)
                .Select(member => member.ActorId));
        return result;
    }

}
