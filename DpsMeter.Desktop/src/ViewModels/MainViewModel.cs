/*
 * Turns a CombatSession's current snapshot into bindable text, flags, sizes and a ranked row
 * collection for the meter window. Refresh is the hub: the constructor, every session Changed
 * event, metric selection, IncludeUnknown and Sort all call it. It resolves the metric, player
 * scope, damage scope, local player, boss health and active-combat flag into fields, then
 * synchronizes Rows and raises notifications. Most public properties are computed on read from
 * those fields, so the UI sees new values only when Refresh notifies their names. ObservableObject
 * at the end supplies Notify and Set.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Threading;
using DpsMeter.Capture.Protocol;
using DpsMeter.Core.Models;
using DpsMeter.Desktop.Presentation;
using DpsMeter.Desktop.Services;
namespace DpsMeter.Desktop.ViewModels;
public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// metric can be replaced inside Refresh by MeterProjection.ResolveMetric, so it may differ
    /// from the last value SelectMetric parsed.
    /// </summary>
    private readonly CombatSession session; private MeterMetric metric; private bool includeUnknown;
    private bool hasActiveCombat;
    private BossCurrentHealth? bossCurrentHealth;
    private PlayerScope scope;
    /// <summary>
    /// scopeWorld is the world snapshot used to resolve the player scope, and scopeEncounterId is
    /// the encounter it was taken for; Refresh can keep scopeWorld frozen after an encounter ends.
    /// </summary>
    private DpsMeter.Core.State.GameWorldSnapshot? scopeWorld; private Guid scopeEncounterId;
    private EncounterDamageScope damageScope;
    /// <summary>
    /// These record the encounter, local player and boss-only flag that the stored boss peaks
    /// belong to; a change in any of them clears the peaks.
    /// </summary>
    private Guid peakEncounterId; private int? peakLocalPlayerId; private bool hadBossScope;
    /// <summary>
    /// The local player's participant after damageScope.ForPlayer has been applied, or null when
    /// the player is unidentified or absent from the snapshot.
    /// </summary>
    private ParticipantSnapshot? scopedSelf;
    public RelayCommand SelectMetric { get; }
    public ObservableCollection<RankingRow>Rows { get; } = [];
    /// <summary>
    /// Holds the highest boss-only DPS displayed per player id for the current encounter, capped at
    /// 512 entries; "Total" is the default sort, meaning Rank's own order.
    /// </summary>
    private string sort="Total", nextEventText = "Rappels · en attente des horaires du jeu"; private readonly Dictionary<int, double> displayedBossDpsPeaks = [];
    public MainViewModel(CombatSession session)
    {
        this.session = session;
        // Initialiser la portée des joueurs d'abord : Refresh l'utilise.
        scopeWorld = session.WorldSnapshot; scopeEncounterId = session.Snapshot.Id;
        scope = ScopeProjection.Resolve(session.Snapshot, session.Settings, session.WorldSnapshot, session.IsDemo);
        // A parameter that does not parse as a MeterMetric is ignored and triggers no refresh.
        SelectMetric = new RelayCommand(p=>{ if(Enum.TryParse<MeterMetric>(p?.ToString(),out var value)){metric=value;Refresh();} });
        session.Changed += Refresh;
        Refresh();
    }
    public MeterMetric Metric=>metric;
    public bool IsDpsSelected=>metric==MeterMetric.Dps;
    public bool IsHpsSelected=>metric==MeterMetric.Hps;
    public bool IsTakenSelected=>metric==MeterMetric.Taken;
    public bool IsBuffsSelected=>metric==MeterMetric.Buffs;
    public bool IsDebuffsSelected=>metric==MeterMetric.Debuffs;
    public bool IsAdditional=>metric is MeterMetric.Deaths or MeterMetric.Interrupts or MeterMetric.Absorbed or MeterMetric.Activity;
    /// <summary>
    /// Set returns false on an equal value, so re-assigning the same flag does not recompute the
    /// ranking.
    /// </summary>
    public bool IncludeUnknown { get => includeUnknown; set { if(Set(ref includeUnknown,value))Refresh(); } }
    public string NextEventText { get => nextEventText; set => Set(ref nextEventText,value); }
    public string FilterBadge=>scope.Badge;
    public string FilterTooltip=>scope.Description;
    public string EmptyMessage=>scope.EmptyMessage;
    public CombatSnapshot Snapshot=>session.Snapshot;
    /// <summary>
    /// A snapshot title of "Boss" becomes "Défi : Boss", and a title that already starts with "Défi
    /// :" is kept as is. " · combat entier" is appended when the damage scope fell back to the
    /// whole fight.
    /// </summary>
    public string Title=>(Snapshot.Participants.Count==0?"En attente d'un combat":Snapshot.Title.StartsWith("Défi :",StringComparison.Ordinal)?Snapshot.Title:"Défi : "+Snapshot.Title)+(damageScope.IsLegacyFallback?" · combat entier":"");
    public string Timer=>"["+MeterProjection.FormatDuration(Snapshot.DurationSeconds)+"]";
    /// <summary>
    /// Only statuses that start with "Capture active" are rewritten, in this order: waiting for the
    /// process, no local player, in combat, out of combat. Any other status is shown verbatim.
    /// </summary>
    public string Status=>session.Status.StartsWith("Capture active",StringComparison.OrdinalIgnoreCase)?(session.Status.Contains("en attente du processus",StringComparison.OrdinalIgnoreCase)?"En attente du jeu":scope.LocalPlayerId is null?"En attente d'identification":HasActiveCombat?"En combat":"Hors combat"):session.Status;
    public bool IsDemo=>session.IsDemo;
    public bool IsCapturing=>session.IsCapturing;
    internal DisplayMode? PresentationMode { get; set; }
    /// <summary>
    /// A non-null PresentationMode overrides the saved display mode for every layout property
    /// below.
    /// </summary>
    private DisplayMode EffectiveMode=>PresentationMode??session.Settings.Mode;
    public bool IsExpansionPinned=>session.Settings.ExpansionPinned;
    public string ExpansionTooltip=>(IsExpansionPinned ? "Ouverture verrouillée · Maj + clic : mode automatique · Clic : réduire" : (IsMini ? "Déplier" : "Replier") + " le classement · Maj + clic : verrouiller l'ouverture");
    public bool HasActiveCombat => hasActiveCombat;
    /// <summary>
    /// With no local participant, "0" is shown when the player is identified but no one has fought
    /// yet, and "—" otherwise.
    /// </summary>
    public string BarDamage=>(damageScope.IsBossOnly ? "Dégâts boss : " : "Dégâts : ") + (Self is null ? (scope.LocalPlayerId is not null && Snapshot.Participants.Count==0 ? "0" : "—") : MeterProjection.FormatAmount(Self.Damage));
    /// <summary>
    /// A live, non-demo capture that is neither viewing history nor in an active combat shows "Hors
    /// combat", plus the player's damage if known, in place of BarDamage.
    /// </summary>
    public string BarContext=>IsCapturing && !IsDemo && !session.IsViewingHistory && !session.IsLiveCombatActive ? "Hors combat" + (Self is null ? "" : " · " + MeterProjection.FormatAmount(Self.Damage)) : BarDamage;
    public string BarRate=>"DPS : "+(Self is null ? "—" : MeterProjection.FormatRate(Self.Dps(Snapshot.DurationSeconds)));
    public string BarText=>BarDamage+" · "+BarRate; public string BarTime=>MiniTimer; public double MiniDpsRatio => Self is null ? 0 : DpsPeakRatio(Self); public string MiniDpsColor => Self is null ? "#818DA6" : MeterProjection.ResolveColor(Self, session.Settings);
    /// <summary>
    /// The peak line uses DisplayPeak, so it shows the boss-only maximum in boss scope and the
    /// observed 3-second peak otherwise. The contribution line is added only for DPS with a known
    /// local player and a main boss contribution.
    /// </summary>
    public string BarTooltip => "Vae Meter · " + Status + (scope.LocalPlayerId is null ? "\nEn attente d'identification" : "") + "\n" + BarText + "\n" + GroupDps + (damageScope.IsBossOnly ? "\nBarre : DPS boss / plus haut DPS moyen affiché pour ce combat." : "\nBarre : DPS moyen / pic observé sur 3 s, bornée à 100 %.") + "\nPic : " + (Self is not null && DisplayPeak(Self) > 0 ? MeterProjection.FormatRate(DisplayPeak(Self)) : "—") + "\n" + damageScope.Label + (metric==MeterMetric.Dps&&Self is not null&&MeterProjection.ContributionToBoss(Self,MeterProjection.SelectMainBoss(Snapshot))is{} contribution?"\n"+contribution.Tooltip:"")+(bossCurrentHealth is null?"":"\n"+bossCurrentHealth.Tooltip)+"\n" + NextEventText;
    public bool IsMini=>EffectiveMode==DisplayMode.Mini; public bool IsRanking=>!IsMini; public bool IsFull=>EffectiveMode==DisplayMode.Full;
    public double RowHeight=>EffectiveMode==DisplayMode.Compact?21:26;
    public bool IsEffects => metric is MeterMetric.Buffs or MeterMetric.Debuffs;
    public bool IsCompactDps => EffectiveMode == DisplayMode.Compact && metric == MeterMetric.Dps;
    public bool ShowMetricGuide=>IsEffects || IsCompactDps; public double MetricGuideHeight=>IsEffects ? 29 : IsCompactDps ? 15 : 0;
    public bool ShowTotalColumn=>IsFull||IsEffects; public double TotalColumnWidth=>ShowTotalColumn?54:0;
    /// <summary>
    /// This reads Rows, so it is only current after Refresh has synchronized the collection.
    /// </summary>
    public bool ShowBossHealth => metric == MeterMetric.Dps && Rows.Any(row => row.HasBossHealth); public double BossHealthColumnWidth => ShowBossHealth ? 54 : 0;
    public bool ShowBossCurrentHealth => IsRanking && bossCurrentHealth is not null; public double BossCurrentHealthHeight => ShowBossCurrentHealth ? 16 : 0;
    public double BossCurrentHealthRatio => bossCurrentHealth?.Ratio ?? 0; public string BossCurrentHealthName => bossCurrentHealth?.Name ?? ""; public string BossCurrentHealthPercent => bossCurrentHealth?.Text ?? ""; public string BossCurrentHealthTooltip => bossCurrentHealth?.Tooltip ?? "";
    public string RankingScaleLabel => IsEffects ? MetricLabel
        : damageScope.IsBossOnly ? "DPS boss / maximum affiché" : "DPS moyen / pic observé (3 s)";
    public string RankingScaleTooltip => IsEffects
        ? "% moyen du combat où chaque effet observé était actif ; les effets simultanés ne s'additionnent pas. Cliquer pour le détail par sort."
        : damageScope.IsBossOnly ? "La barre compare le DPS boss de chaque joueur à son plus haut DPS moyen affiché pour ce combat. Les adds sont séparés dans le détail."
        : "La barre compare le DPS moyen de chaque joueur à son pic DPS observé sur 3 secondes, et reste bornée à 100 %. Elle suit uniquement les variations des valeurs calculées.";
    /// <summary>
    /// DPS stays visible while selected even if the settings hide it.
    /// </summary>
    public bool ShowDps => metric == MeterMetric.Dps || session.Settings.VisibleMetrics.Contains(nameof(MeterMetric.Dps));
    public bool ShowHps=>session.Settings.VisibleMetrics.Contains(nameof(MeterMetric.Hps));
    public bool ShowTaken=>session.Settings.VisibleMetrics.Contains(nameof(MeterMetric.Taken));
    public bool ShowBuffs=>session.Settings.VisibleMetrics.Contains(nameof(MeterMetric.Buffs));
    public bool ShowDebuffs=>session.Settings.VisibleMetrics.Contains(nameof(MeterMetric.Debuffs));
    public bool HasRows=>Rows.Count>0;public bool IsEmpty=>!HasRows;
    public bool HasDataLoss=>Snapshot.HasDataLoss;
    public string QualityNote=>Snapshot.QualityNote??"Une partie des paquets a été perdue.";
    private ParticipantSnapshot? Self => scopedSelf;
    public string SelfDps=>(IsDemo?"DÉMO · ":"")+BarRate;
    public string GroupDps=>(scope.Badge is "GROUPE" or "RAID" ? "Groupe : " : scope.Badge=="SÉLECTION" ? "Sélection : " : "Total : ")+MeterProjection.FormatRate(MeterProjection.GroupDps(scope.Snapshot,Snapshot));
    public string MiniTimer=>MeterProjection.FormatDuration(Snapshot.DurationSeconds);
    public string MetricLabel=>metric switch{MeterMetric.Dps=>"Dégâts infligés",MeterMetric.Hps=>"Soins prodigués",MeterMetric.Taken=>"Dégâts reçus",MeterMetric.Buffs=>"Buffs reçus · applications / présence moyenne",MeterMetric.Debuffs=>"Debuffs appliqués · applications / présence moyenne",MeterMetric.Deaths=>"Morts",MeterMetric.Interrupts=>"Interruptions",MeterMetric.Absorbed=>"Dégâts absorbés",_=>"Temps actif / part du combat"};
    public string Sort { get=>sort; set { if(Set(ref sort,value))Refresh(); } }
    public void Refresh()
    {
        // The metric is resolved first because scope-independent checks below, the ranking and the
        // notified flags all read it.
        metric=MeterProjection.ResolveMetric(Snapshot,metric,session.Settings.VisibleMetrics,IsDemo);
        // Comparer le classement avec les identifiants de la photographie effectivement affichée.
        var presentationWorld=session.PresentationWorldSnapshot;
    // The scope world is kept frozen only for a live, non-demo capture whose encounter has ended
    // and is still the one the scope was built for.
    var preserveFrozenScope = IsCapturing && !IsDemo && !Snapshot.IsActive && Snapshot.EndedAt is not null && scopeEncounterId == Snapshot.Id;
    // Even when frozen, the scope world is replaced if the presentation world is no longer the
    // same object as the session's live world.
    if(!preserveFrozenScope || !ReferenceEquals(presentationWorld,session.WorldSnapshot))scopeWorld=presentationWorld;
    scopeEncounterId=Snapshot.Id;
        scope=ScopeProjection.Resolve(Snapshot,session.Settings,scopeWorld,IsDemo);
        damageScope=EncounterDamageScope.Create(Snapshot);
        // The local player is looked up by id in the displayed snapshot; a match is narrowed to
        // the current damage scope.
        scopedSelf=scope.LocalPlayerId is { } playerId && Snapshot.Participants.FirstOrDefault(candidate=>candidate.Id==playerId) is { } selected ? damageScope.ForPlayer(selected) : null;
        bossCurrentHealth = BossHealthProjection.Current(Snapshot);
        Notify(nameof(IsExpansionPinned)); Notify(nameof(ExpansionTooltip));
        // Computed before the notifications below so Status and HasActiveCombat read the new
        // value.
        hasActiveCombat = ObserveActiveCombat();
        // A copy of the settings with DisplayFilter set to "Tous" is passed, leaving the session's
        // own settings unchanged.
        IEnumerable<RankingRow> ranked=MeterProjection.Rank(scope.Snapshot,metric,session.Settings with{DisplayFilter="Tous"},includeUnknown,Snapshot);
        // "Nom" sorts by name and "Débit" by rate descending; any other value keeps the order Rank
        // produced.
        if(sort=="Nom")ranked=ranked.OrderBy(x=>x.Player.Name);
        else if(sort=="Débit")ranked=ranked.OrderByDescending(x=>x.Rate);
        // Compact mode limits rows to VisibleRows clamped to 1–40, so 0 shows one row and 100
        // shows forty.
        if(EffectiveMode == DisplayMode.Compact)ranked=ranked.Take(Math.Clamp(session.Settings.VisibleRows,1,40));
        // Les actifs d'un défi peuvent changer pendant le rendu ; figer l'ordre évite une collection mutée.
        var actualRows = ranked.ToArray(); var rankingSnapshot = IsMini ? Array.Empty<RankingRow>() : actualRows;
        // In Mini mode an empty list is passed, so only the local player's boss peak is recorded.
        UpdateDisplayedBossPeaks(rankingSnapshot);
        // In Compact DPS mode each bar ratio is recomputed against the displayed peak; otherwise
        // Rank's ratio is kept.
        var rows=actualRows.Select(row=>row with{FocusedBy=FocusedBy(row.Player.Id),Ratio=IsCompactDps?DpsPeakRatio(row.Player):row.Ratio});
        // Mutation stable : garder les lignes existantes et ne remplacer que celles qui changent.
        CollectionProjection.Synchronize(Rows,rows,static row=>row.Player.Id);
        foreach(var name in new[]{nameof(Title),nameof(Timer),nameof(Status),nameof(IsDemo),nameof(IsCapturing),nameof(IsMini),nameof(IsRanking),nameof(IsFull),
            nameof(HasRows),nameof(IsEmpty),nameof(SelfDps),nameof(GroupDps),nameof(MiniTimer),nameof(MetricLabel),nameof(HasDataLoss),nameof(QualityNote),
            nameof(ShowDps),nameof(ShowHps),nameof(ShowTaken),nameof(ShowBuffs),nameof(ShowDebuffs),nameof(IsDpsSelected),nameof(IsHpsSelected),
            nameof(IsTakenSelected),nameof(IsBuffsSelected),nameof(IsDebuffsSelected),nameof(IsAdditional),nameof(RowHeight),nameof(TotalColumnWidth),
            nameof(FilterBadge),nameof(FilterTooltip),
            nameof(EmptyMessage)})Notify(name);
        foreach(var name in new[]{nameof(HasActiveCombat),nameof(BarDamage),nameof(BarContext),nameof(BarRate),nameof(BarText),nameof(BarTime),nameof(BarTooltip)})Notify(name);
        foreach(var name in new[]{nameof(MiniDpsRatio),nameof(MiniDpsColor),nameof(IsEffects),nameof(IsCompactDps),nameof(ShowMetricGuide),nameof(MetricGuideHeight),nameof(ShowTotalColumn),nameof(RankingScaleLabel),nameof(RankingScaleTooltip),nameof(ShowBossHealth),nameof(BossHealthColumnWidth)})Notify(name);
        foreach(var name in new[]{nameof(ShowBossCurrentHealth),nameof(BossCurrentHealthHeight),nameof(BossCurrentHealthRatio),nameof(BossCurrentHealthName),nameof(BossCurrentHealthPercent),nameof(BossCurrentHealthTooltip)})Notify(name);
    }
    /// <summary>
    /// The ratio is average DPS over the displayed peak, clamped to 0–1: 800 against a peak of 1000
    /// gives 0.8, and 1200 against 1000 gives 1. Non-finite or non-positive values give 0.
    /// </summary>
    private double DpsPeakRatio(ParticipantSnapshot player)
    {
        var dps = player.Dps(Snapshot.DurationSeconds);
        var peak = DisplayPeak(player);
        return double.IsFinite(dps) && dps > 0 && double.IsFinite(peak) && peak > 0
            ? Math.Clamp(dps / peak, 0, 1) : 0;
    }

    /// <summary>
    /// In boss-only scope the peak is the highest boss DPS recorded here, or 0 for a player never
    /// observed; otherwise it is the participant's own observed peak.
    /// </summary>
    private double DisplayPeak(ParticipantSnapshot player) => damageScope.IsBossOnly
        ? displayedBossDpsPeaks.GetValueOrDefault(player.Id) : player.PeakDps;

    private void UpdateDisplayedBossPeaks(IReadOnlyList<RankingRow> ranked)
    {
        // Peaks from another encounter, local player or damage scope must not scale the current
        // bars, so the store is emptied when any key differs.
        if(peakEncounterId != Snapshot.Id || peakLocalPlayerId != scope.LocalPlayerId || hadBossScope != damageScope.IsBossOnly)
            displayedBossDpsPeaks.Clear();
        peakEncounterId = Snapshot.Id; peakLocalPlayerId = scope.LocalPlayerId; hadBossScope = damageScope.IsBossOnly;
        if(!damageScope.IsBossOnly)return;
        void Observe(ParticipantSnapshot? player)
        {
            if(player is null)return;
            var dps = player.Dps(Snapshot.DurationSeconds);
            if(!double.IsFinite(dps) || dps < 0)return;
            // Existing entries keep rising with their max, but new players are added only while
            // fewer than 512 are stored.
            if(displayedBossDpsPeaks.ContainsKey(player.Id) || displayedBossDpsPeaks.Count < 512)
                displayedBossDpsPeaks[player.Id] = Math.Max(displayedBossDpsPeaks.GetValueOrDefault(player.Id), dps);
        }
        // The local player is observed first, so it gets an entry before ranked rows can fill the
        // cap.
        Observe(Self);
        if(metric == MeterMetric.Dps)foreach(var row in ranked)Observe(row.Player);
    }

    /// <summary>
    /// Decides whether any confirmed player in scope is still fighting, from battle-state events
    /// and damage timestamps; an inactive snapshot is never in combat.
    /// </summary>
    private bool ObserveActiveCombat()
    {
        if(!Snapshot.IsActive) return false;
        var players = scope.Snapshot.Participants.Where(MeterProjection.IsConfirmedPlayer).ToArray();
        var ids = players.Select(player => player.Id).ToHashSet(); var states=new Dictionary<int,CombatEvent>();
        var lastDamage=new Dictionary<int,DateTimeOffset>();
        // Damage with a positive amount stamps both the attacker and the target as recently
        // involved.
        foreach(var item in Snapshot.Events) if(item.Kind == CombatEventKind.Damage && item.Amount>0){Observe(item.ActorId,item.Timestamp);Observe(item.TargetId,item.Timestamp);}
        else if(item.Kind==CombatEventKind.BattleStateUpdated)
        {
            // The entity is the target when its id is positive, else the actor; the latest state
            // per scoped player is kept, and on equal timestamps the later event wins.
            if(item.IsInCombat is not null){int entityId=item.TargetId>0?item.TargetId:item.ActorId;if(ids.Contains(entityId)&&(!states.TryGetValue(entityId,out var old)||item.Timestamp>=old.Timestamp))states[entityId]=item;}
        }
        // With a known state, a player is in combat if flagged so or if damage came after that
        // state: out of combat at t=10 then damage at t=12 counts as in combat. Without a state,
        // any damage dealt or taken counts.
        return players.Any(player=>states.TryGetValue(player.Id,out var state)?state.IsInCombat==true||lastDamage.TryGetValue(player.Id,out var damageAt)&&damageAt>state.Timestamp:player.Damage>0||player.DamageTaken>0);
        // Keeps only the newest damage timestamp for players in scope.
        void Observe(int id,DateTimeOffset timestamp)
        {
            if (ids.Contains(id) && (!lastDamage.TryGetValue(id, out var current) || timestamp>current)) lastDamage[id]=timestamp;
        }
    }
    public bool IsMetricAvailable(MeterMetric value)=>MeterProjection.IsAvailable(Snapshot,value,IsDemo);
    /// <summary>
    /// Returns the name of the first non-player entity whose focus on this player is under 15
    /// seconds old, falling back to "Entité #" plus its id.
    /// </summary>
    private string? FocusedBy(int playerId)
    {
        var world=session.PresentationWorldSnapshot;
        return world.Focus.Values.Where(f=>f.TargetId==playerId && DateTimeOffset.UtcNow-f.Timestamp < TimeSpan.FromSeconds(15) && world.Entities.TryGetValue(f.ActorId,out var e) && e.IsPlayer==false)
            .Select(f=>world.Entities[f.ActorId].Name ?? "Entité #"+f.ActorId.ToString()).FirstOrDefault();
    }
}
/// <summary>
/// Base for view models that raise PropertyChanged by property name.
/// </summary>
public abstract class ObservableObject:INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills the name from the calling property when none is passed.
    /// </summary>
    protected void Notify([System.Runtime.CompilerServices.CallerMemberName]string?name=null)=>PropertyChanged?.Invoke(this,new(name));
    /// <summary>
    /// Returns true only when the value changed, letting setters chain a refresh without firing on
    /// equal assignments.
    /// </summary>
    protected bool Set<T>(ref T field,T value,[System.Runtime.CompilerServices.CallerMemberName]string?name=null){if(EqualityComparer<T>.Default.Equals(field,value))return false;field=value;Notify(name);return true;}
}
