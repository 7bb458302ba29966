/*
 * Backs a settings screen by editing a private copy of the application settings (Draft) and
 * raising PreviewRequested after most effective changes, so the host can show a live preview.
 * Simple toggles and sliders write to Draft through Change, while boss lists, per-window opacity,
 * reminder sounds and next-boss grade filters keep their own choice objects and use null to mean
 * "everything selected" or "inherit". The constructor snapshots the incoming settings in
 * originalAppearance. CreatePreview merges the validated Draft, that snapshot and the caller's
 * current settings: a Draft value wins when it differs from the snapshot or was explicitly edited,
 * and otherwise the current value is kept. RestoreAppearance reapplies the snapshot over current,
 * and Validate parses the text fields and throws ArgumentException on bad input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using DpsMeter.Core.Models;
using DpsMeter.Desktop.Services;
using DpsMeter.Capture;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace DpsMeter.Desktop.ViewModels;
public sealed class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Snapshot of the settings as they were when the screen opened; CreatePreview compares Draft
    /// against it to detect real edits, and RestoreAppearance puts it back.
    /// </summary>
    private readonly AppSettings originalAppearance;
    /// <summary>
    /// While true, BossSelectionChanged ignores callbacks, so the code's own writes to Selected do
    /// not count as user edits.
    /// </summary>
    private bool synchronizingBosses;
    /// <summary>
    /// Set by any user change to the world-boss selection; CreatePreview then takes Draft's
    /// selection even if it ended up equal to the snapshot.
    /// </summary>
    private bool bossSelectionEdited;
    private bool synchronizingNextBosses;
    private string message = "Les changements s'affichent immédiatement. Enregistrer les conserve.";
    private string selectedWindowKey = "Meter";
    private string bossSearch = "";
    /// <summary>
    /// Sound categories the user touched; MergeSounds uses Draft's value for these even when it
    /// matches the snapshot.
    /// </summary>
    private readonly HashSet<string> editedSoundCategories = new(StringComparer.Ordinal);
    /// <summary>
    /// Window keys whose opacity was set here; MergeWindowPreferences uses Draft's opacity for
    /// these even when it matches the snapshot.
    /// </summary>
    private readonly HashSet<string> editedWindowOpacities = new(StringComparer.Ordinal);
    /// <summary>
    /// Loaded once per process and shared by every instance; SetNextBossChoices uses it to give new
    /// next-boss choices a grade and region.
    /// </summary>
    private static readonly WorldBossLootCatalog BossLoot = WorldBossLootCatalog.LoadDefaultGlobal();
    public AppSettings Draft { get; }
    public event Action? PreviewRequested;
    public event Action<string>? ResetWindowPositionRequested;
    /// <summary>
    /// Each of these properties reads Draft directly and writes through Change, so nothing happens
    /// when the value is unchanged.
    /// </summary>
    public double Opacity { get => Draft.Opacity;set => Change(value, Draft.Opacity, v => Draft.Opacity = v); }
    public double Scale { get => Draft.Scale;set => Change(value, Draft.Scale, v => Draft.Scale = v); }
    public bool AlwaysOnTop { get => Draft.AlwaysOnTop;set => Change(value, Draft.AlwaysOnTop, v => Draft.AlwaysOnTop = v); }
    public bool Locked { get => Draft.Locked;set => Change(value, Draft.Locked, v => Draft.Locked = v); }
    public bool AutoHide { get => Draft.AutoHide;set => Change(value, Draft.AutoHide, v => Draft.AutoHide = v); }
    public bool FamiliarTrackerEnabled { get => Draft.FamiliarTrackerEnabled; set => Change(value, Draft.FamiliarTrackerEnabled, v => Draft.FamiliarTrackerEnabled = v); }
    public bool NextBossTrackerEnabled { get => Draft.NextBossTrackerEnabled; set => Change(value, Draft.NextBossTrackerEnabled, v => Draft.NextBossTrackerEnabled = v); }

    public bool AbyssFarmTrackerEnabled { get => Draft.AbyssFarmTrackerEnabled; set => Change(value, Draft.AbyssFarmTrackerEnabled, v => Draft.AbyssFarmTrackerEnabled = v); }

    public bool ClickThrough { get => Draft.ClickThrough;set => Change(value, Draft.ClickThrough, v => Draft.ClickThrough = v); }
    public int VisibleRows { get => Draft.VisibleRows;set => Change(value, Draft.VisibleRows, v => Draft.VisibleRows = v); }
    public string Theme { get => Draft.Theme;set => Change(value, Draft.Theme, v => Draft.Theme = v); }

    public ReminderPosition ReminderPosition
    {
        get => Draft.ReminderPosition;
        set
        {
            // Besides the usual preview, a new corner asks the host to reset the "Alerts" window
            // position so it moves to that corner.
            if (Draft.ReminderPosition == value) return;
            Draft.ReminderPosition = value;
            Notify();
            ResetWindowPositionRequested?.Invoke("Alerts");
            PreviewRequested?.Invoke();
        }
    }

    public IReadOnlyList<SoundCategoryChoice> SoundCategories { get; }
    /// <summary>
    /// Rebuilt on every read. The search is trimmed and matched as a case-insensitive substring,
    /// and an empty or whitespace search shows every boss.
    /// </summary>
    public IReadOnlyList<BossReminderChoice> FilteredWorldBosses =>
        WorldBosses.Where(boss => string.IsNullOrWhiteSpace(BossSearch)
            || boss.Name.Contains(BossSearch.Trim(), StringComparison.CurrentCultureIgnoreCase)).ToArray();

    public int SelectedBossCount => WorldBosses.Count(boss => boss.Selected);
    /// <summary>
    /// An empty list means the schedule has not supplied bosses yet, so a waiting message replaces
    /// the count.
    /// </summary>
    public string BossSelectionSummary => WorldBosses.Count == 0
        ? "Liste disponible à réception des horaires."
        : $"{SelectedBossCount} / {WorldBosses.Count} boss sélectionnés";

    public string BossSearch
    {
        get => bossSearch;
        set
        {
            // The filtered list depends on the search text, so it is notified only when the text
            // actually changed.
            if (Set(ref bossSearch, value)) Notify(nameof(FilteredWorldBosses));
        }
    }

    public string SelectedWindowKey
    {
        get => selectedWindowKey;
        set
        {
            // Keys not found in WindowChoices are ignored, so the selection always names a known
            // window.
            if (!WindowChoices.Any(choice => choice.Key == value) || !Set(ref selectedWindowKey, value))
                return;
            NotifyWindowOpacity();
            Notify(nameof(IsNextBossWindow));
        }
    }

    /// <summary>
    /// "Meter" uses the global Draft.Opacity, and every other window has its own optional entry in
    /// WindowPreferences.
    /// </summary>
    public bool IsAuxiliaryWindow => SelectedWindowKey != "Meter";
    public double CurrentWindowOpacity
    {
        // An auxiliary window whose stored opacity is null inherits Draft.Opacity, so the slider
        // shows the inherited value.
        get => IsAuxiliaryWindow ? WindowPreference(Draft, SelectedWindowKey).Opacity ?? Draft.Opacity : Draft.Opacity;
        set
        {
            // For the meter the slider drives the global Opacity and is not clamped here;
            // auxiliary windows are clamped to 0.25–1, so 0.1 becomes 0.25.
            if (!IsAuxiliaryWindow) { Opacity = value; return; }
            SetWindowOpacity(Math.Clamp(value, .25, 1));
        }
    }

    public bool InheritWindowOpacity
    {
        get => IsAuxiliaryWindow && WindowPreference(Draft, SelectedWindowKey).Opacity is null;
        set
        {
            // Skipping when nothing changes avoids marking the window as edited and raising a
            // needless preview.
            if (!IsAuxiliaryWindow || value == InheritWindowOpacity) return;
            // Unticking inherit freezes the inherited value. For example, with Draft.Opacity 0.8
            // and "Events" inheriting, unticking stores 0.8 for "Events", and ticking it again
            // stores null.
            SetWindowOpacity(value ? null : CurrentWindowOpacity);
        }
    }

    private void SetWindowOpacity(double? opacity)
    {
        var preferences = WindowPreference(Draft, SelectedWindowKey);
        // Nullable comparison: null versus null, or equal numbers, is a no-op.
        if (preferences.Opacity == opacity) return;
        // The stored preference is replaced by a copy with only Opacity changed, so Left and Top
        // are kept.
        Draft.WindowPreferences[SelectedWindowKey] = preferences with { Opacity = opacity };
        editedWindowOpacities.Add(SelectedWindowKey);
        NotifyWindowOpacity();
        PreviewRequested?.Invoke();
    }

    private void NotifyWindowOpacity()
    {
        Notify(nameof(CurrentWindowOpacity));
        Notify(nameof(InheritWindowOpacity));
        Notify(nameof(IsAuxiliaryWindow));
    }

    /// <summary>
    /// CallerMemberName supplies the calling property's name, which is used both for the change
    /// notification and for the Opacity special case.
    /// </summary>
    private void Change<T>(T value, T previous, Action<T> update, [CallerMemberName] string property = "")
    {
        if (EqualityComparer<T>.Default.Equals(value, previous)) return;
        update(value); Notify(property);
        // The meter and every inheriting auxiliary window read Opacity through
        // CurrentWindowOpacity, so that binding must refresh too.
        if (property == nameof(Opacity))
            Notify(nameof(CurrentWindowOpacity));
        PreviewRequested?.Invoke();
    }

    /// <summary>
    /// Keys used by SelectedWindowKey and as WindowPreferences keys; "Meter" is the only key not
    /// treated as auxiliary.
    /// </summary>
    public IReadOnlyList<WindowChoice> WindowChoices { get; } = new[]
    {
        new WindowChoice("Meter", "Compteur"),
        new WindowChoice("Detail", "Détails du joueur"),
        new WindowChoice("Settings", "Paramètres"),
        new WindowChoice("History", "Historique"),
        new WindowChoice("Events", "Événements"),
        new WindowChoice("Alerts", "Rappels"),
        new WindowChoice("Update", "Mises à jour"),
        new WindowChoice("Familiars", "Familiers"),
        new WindowChoice("NextBoss", "Prochain boss"),
        new WindowChoice("AbyssFarm", "Points abyssaux"),
    };
    /// <summary>
    /// Only this text property raises change notifications, because SetClassColor rewrites it while
    /// the screen is open.
    /// </summary>
    public string ClassColorsText { get => classColorsText; set => Set(ref classColorsText, value); }
    /// <summary>
    /// Edited as "name=value" lines and parsed back into Draft only by Validate.
    /// </summary>
    public string PlayerColorsText { get; set; }
    public string HotkeysText { get; set; }
    public IReadOnlyList<MetricChoice> VisibleMetrics { get; }
    public IReadOnlyList<ColorChoice> Palette { get; }
    public string Message { get => message; set => Set(ref message, value); }
    private string classColorsText = "";
    public IReadOnlyList<string> Profiles { get; } = new[] { "Global", "KoreaTaiwan" };
    public IReadOnlyList<string> Themes { get; } = new[] { "Obsidienne", "Bleu nuit", "Ardoise" };
    public IReadOnlyList<ReminderSoundOption> SoundChoices => SoundOptions;
    /// <summary>
    /// Shared with the reminders window.
    /// </summary>
    public static IReadOnlyList<ReminderSoundOption> SoundOptions { get; } = new[] { new ReminderSoundOption(ReminderSoundChoice.Auto, "Automatique"), new ReminderSoundOption(ReminderSoundChoice.None, "Aucun"), new ReminderSoundOption(ReminderSoundChoice.Chime, "Carillon"), new ReminderSoundOption(ReminderSoundChoice.Portal, "Portail"), new ReminderSoundOption(ReminderSoundChoice.Horn, "Cor") };
    public IReadOnlyList<ReminderPositionChoice> ReminderPositions { get; } = new[] { new ReminderPositionChoice(ReminderPosition.BottomLeft, "Bas gauche"), new ReminderPositionChoice(ReminderPosition.BottomRight, "Bas droite"), new ReminderPositionChoice(ReminderPosition.TopLeft, "Haut gauche"), new ReminderPositionChoice(ReminderPosition.TopRight, "Haut droite"), new ReminderPositionChoice(ReminderPosition.TopCenter, "Haut au centre") };
    public ObservableCollection<BossReminderChoice> WorldBosses { get; } = [];

    /// <summary>
    /// The first entry always has an empty id and stands for automatic detection; RefreshAdapters
    /// replaces the whole list.
    /// </summary>
    public IReadOnlyList<CaptureAdapter> Adapters { get; private set; } = Array.Empty<CaptureAdapter>();

    public SettingsViewModel(AppSettings settings, string? player = null)
    {
        // The snapshot is taken before Draft is built, so both start from the same values but
        // share none of the cloned collections.
        originalAppearance = ClonePreferences(settings);
        // Draft copies the mutable dictionaries and lists so edits made here do not touch the
        // caller's settings object; null boss and grade lists stay null.
        Draft = settings with
        {
            ClassColors = new(settings.ClassColors),
            PlayerColors = new(settings.PlayerColors),
            Hotkeys = new(settings.Hotkeys),
            SelectedWorldBossIds = settings.SelectedWorldBossIds?.ToList(),
            NextBossSelectedIds = settings.NextBossSelectedIds?.ToList(),
            NextBossSelectedGrades = settings.NextBossSelectedGrades?.ToList(),
            ReminderSounds = new(settings.ReminderSounds),
            WindowPreferences = new(settings.WindowPreferences)
        };
        // The dictionaries are shown as one "key=value" line each, the format Parse reads back.
        ClassColorsText = Lines(Draft.ClassColors);
        PlayerColorsText = Lines(Draft.PlayerColors);
        HotkeysText = Lines(Draft.Hotkeys);
        RefreshAdapters();
        // Every metric is offered, each ticked when its key is already in Draft.VisibleMetrics;
        // Validate turns the ticks back into the list.
        VisibleMetrics = new (string key, string label)[]
        {
            ("Dps","DPS"),("Hps","HPS"),("Taken","Dégâts reçus"),("Buffs","Buffs"),("Debuffs","Debuffs"),
            ("Deaths","Morts"),("Interrupts","Interruptions"),("Absorbed","Absorption"),("Activity","Activité")
        }.Select(x => new MetricChoice(x.key, x.label, Draft.VisibleMetrics.Contains(x.key))).ToArray();
        // Class-colour keys starting with "Inconn", in any case, are left out of the swatch
        // palette but stay in the text field.
        Palette = Draft.ClassColors.Where(x => !x.Key.StartsWith("Inconn", StringComparison.OrdinalIgnoreCase))
            .Select(x => new ColorChoice(x.Key, x.Value)).ToArray();
        // A category missing from Draft.ReminderSounds starts at Auto, the same default used by
        // the merge and the synchronisation.
        SoundCategories = new (string key, string title)[]
        {
            ("WorldBoss","Boss mondiaux"), ("Shugo","Shugos"), ("Rift","Failles"), ("Other","Autres événements")
        }.Select(category => new SoundCategoryChoice(category.key, category.title,
            Draft.ReminderSounds.GetValueOrDefault(category.key, ReminderSoundChoice.Auto),
            choice =>
            {
                // Writes straight into Draft and marks the category, so CreatePreview applies it
                // even if it equals the opening value.
                Draft.ReminderSounds[category.key] = choice;
                editedSoundCategories.Add(category.key);
                PreviewRequested?.Invoke();
            })).ToArray();
    }

    /// <summary>
    /// The same list also feeds the next-boss choices. Keys are deduplicated (the first occurrence
    /// wins) and sorted by name, and existing choice objects are reused by key so bound items keep
    /// their identity, while bosses absent from the new list are dropped.
    /// </summary>
    public void SetWorldBosses(IEnumerable<(string Key, string Name)> bosses)
    {
        var choices = bosses.ToArray();
        SetNextBossChoices(choices);
        synchronizingBosses = true;
        try
        {
            var existing = WorldBosses.ToDictionary(boss => boss.Key, StringComparer.Ordinal);
            WorldBosses.Clear();
            foreach (var boss in choices.DistinctBy(boss => boss.Key).OrderBy(boss => boss.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                // A null id list means every boss is selected, so new bosses appear ticked.
                var selected = Draft.SelectedWorldBossIds is null || Draft.SelectedWorldBossIds.Contains(boss.Key, StringComparer.Ordinal);
                if (!existing.TryGetValue(boss.Key, out var choice))
                    choice = new BossReminderChoice(boss.Key, boss.Name, selected, BossSelectionChanged);
                else
                    choice.Selected = selected;
                WorldBosses.Add(choice);
            }
        }
        finally { synchronizingBosses = false; }
        NotifyBosses();
    }

    /// <summary>
    /// Selecting all stores null rather than an explicit list, so bosses that arrive later are
    /// selected too; deselecting stores an empty list.
    /// </summary>
    public void SelectAllWorldBosses(bool selected)
    {
        bossSelectionEdited = true;
        Draft.SelectedWorldBossIds = selected ? null : new();
        synchronizingBosses = true;
        try { foreach (var boss in WorldBosses) boss.Selected = selected; }
        finally { synchronizingBosses = false; }
        NotifyBosses(); PreviewRequested?.Invoke();
    }

    /// <summary>
    /// Pulls the boss selection and reminder sounds from settings changed elsewhere into Draft and
    /// the choice objects without marking them as edited here; the edit flags and sets already
    /// gathered are left as they are.
    /// </summary>
    public void SynchronizeReminderPreferences(AppSettings current)
    {
        Draft.SelectedWorldBossIds = current.SelectedWorldBossIds?.ToList();
        Draft.ReminderSounds = new(current.ReminderSounds);
        foreach (var category in SoundCategories)
            category.Synchronize(Draft.ReminderSounds.GetValueOrDefault(category.Key, ReminderSoundChoice.Auto));
        synchronizingBosses = true;
        try
        {
            foreach (var boss in WorldBosses)
                boss.Selected = Draft.SelectedWorldBossIds is null || Draft.SelectedWorldBossIds.Contains(boss.Key, StringComparer.Ordinal);
        }
        finally { synchronizingBosses = false; }
        NotifyBosses();
    }

    /// <summary>
    /// When the list is still null (all selected), it is first built from the current ticks. For
    /// example, with A, B and C ticked and B unticked, the ticks give {A, C} and removing B keeps
    /// [A, C]; the result stays an explicit list even if every boss is ticked again.
    /// </summary>
    private void BossSelectionChanged(BossReminderChoice boss)
    {
        if (synchronizingBosses) return;
        bossSelectionEdited = true;
        var selected = Draft.SelectedWorldBossIds?.ToHashSet(StringComparer.Ordinal)
            ?? WorldBosses.Where(choice => choice.Selected).Select(choice => choice.Key).ToHashSet(StringComparer.Ordinal);
        if (boss.Selected) selected.Add(boss.Key); else selected.Remove(boss.Key);
        // Stored in ordinal order, so the same selection always produces the same list.
        Draft.SelectedWorldBossIds = selected.Order(StringComparer.Ordinal).ToList();
        NotifyBosses();
        PreviewRequested?.Invoke();
    }

    private void NotifyBosses()
    {
        Notify(nameof(FilteredWorldBosses));
        Notify(nameof(SelectedBossCount));
        Notify(nameof(BossSelectionSummary));
    }

    public void RefreshAdapters()
    {
        RefreshAdapters(NpcapInstaller.GetInstallationState(), NpcapCaptureService.ListAdapters);
    }

    /// <summary>
    /// Takes the install state and the adapter lister as arguments so they can be supplied by the
    /// caller. When Npcap is missing, only the automatic entry is offered; if listing throws, the
    /// message shows a description of the error and the list also stays automatic-only.
    /// </summary>
    internal void RefreshAdapters(NpcapInstallationState state, Func<IReadOnlyList<CaptureAdapter>> listAdapters)
    {
        Adapters = new[] { new CaptureAdapter("", "Détection automatique (recommandé)") };
        if (state == NpcapInstallationState.Missing)
        {
            Message = "Npcap est nécessaire. Cliquez sur Installer Npcap dans le compteur.";
            Notify(nameof(Adapters));
            return;
        }
        try { Adapters = Adapters.Concat(listAdapters()).ToArray(); }
        catch (Exception e) { Message = CaptureStartupError.Describe(e); }
        Notify(nameof(Adapters));
    }

    /// <summary>
    /// Writes the parsed fields and metrics into Draft before the checks run, so fields assigned
    /// before a failing check keep their new values. Bad input throws ArgumentException carrying a
    /// French message for the user.
    /// </summary>
    public AppSettings Validate()
    {
        Draft.ClassColors = Parse(ClassColorsText, true); Draft.PlayerColors = Parse(PlayerColorsText, true);
        Draft.Hotkeys = Parse(HotkeysText, false);
        Draft.VisibleMetrics = VisibleMetrics.Where(x => x.Selected).Select(x => x.Key).ToList();
        if (Draft.VisibleMetrics.Count == 0) throw new ArgumentException("Sélectionnez au moins une statistique visible.");
        // Blank hotkeys are accepted; any other value must be accepted by OverlayService.TryParse.
        foreach (var (action, value) in Draft.Hotkeys)
            if (!string.IsNullOrWhiteSpace(value) && !OverlayService.TryParse(value, out _, out _))
                throw new ArgumentException($"Raccourci invalide : {action} = {value}");
        if (Draft.VisibleRows is < 1 or > 40) throw new ArgumentException("Le nombre de lignes doit être compris entre 1 et 40.");
        // Zero is accepted and, per the message, means automatic port selection.
        if (Draft.CapturePort is < 0 or > 65535) throw new ArgumentException("Le port doit être compris entre 0 et 65535 (0 = automatique).");
        return Draft.Normalize();
    }

    /// <summary>
    /// Because it calls Validate, this throws on invalid input. Appearance fields come from the
    /// validated Draft unconditionally, while boss selection, sounds, window preferences and
    /// reminder settings take Draft only when edited or changed from the snapshot, and otherwise
    /// keep current's value.
    /// </summary>
    public AppSettings CreatePreview(AppSettings current)
    {
        return MergeAppearance(current, Validate()) with
        {
            SelectedWorldBossIds = bossSelectionEdited || !SameBossSelection(Draft.SelectedWorldBossIds, originalAppearance.SelectedWorldBossIds)
                ? Draft.SelectedWorldBossIds?.ToList()
                : current.SelectedWorldBossIds?.ToList(),
            ReminderSounds = MergeSounds(current),
            WindowPreferences = MergeWindowPreferences(current),
            ReminderNotifications = Draft.ReminderNotifications != originalAppearance.ReminderNotifications
                ? Draft.ReminderNotifications : current.ReminderNotifications,
            ReminderSound = Draft.ReminderSound != originalAppearance.ReminderSound ? Draft.ReminderSound : current.ReminderSound
        };
    }

    /// <summary>
    /// Puts back every appearance field from the snapshot, including reminder choices and the main
    /// and detail window geometry, on top of the caller's current settings.
    /// </summary>
    public AppSettings RestoreAppearance(AppSettings current) => MergeAppearance(current, originalAppearance) with
    {
        SelectedWorldBossIds = originalAppearance.SelectedWorldBossIds?.ToList(),
        ReminderSounds = new(originalAppearance.ReminderSounds),
        WindowPreferences = new(originalAppearance.WindowPreferences),
        WindowLeft = originalAppearance.WindowLeft,
        WindowTop = originalAppearance.WindowTop,
        WindowWidth = originalAppearance.WindowWidth,
        WindowHeight = originalAppearance.WindowHeight,
        DetailWindowLeft = originalAppearance.DetailWindowLeft,
        DetailWindowTop = originalAppearance.DetailWindowTop,
        DetailWindowWidth = originalAppearance.DetailWindowWidth,
        DetailWindowHeight = originalAppearance.DetailWindowHeight,
        ReminderNotifications = originalAppearance.ReminderNotifications,
        ReminderSound = originalAppearance.ReminderSound
    };

    /// <summary>
    /// Copies the listed collections so the snapshot does not share them with the caller's settings
    /// or with Draft.
    /// </summary>
    private static AppSettings ClonePreferences(AppSettings settings) => settings with
    {
        ClassColors = new(settings.ClassColors),
        SelectedWorldBossIds = settings.SelectedWorldBossIds?.ToList(),
        NextBossSelectedIds = settings.NextBossSelectedIds?.ToList(),
        NextBossSelectedGrades = settings.NextBossSelectedGrades?.ToList(),
        ReminderSounds = new(settings.ReminderSounds),
        WindowPreferences = new(settings.WindowPreferences)
    };

    /// <summary>
    /// Null matches only null; two lists match as ordinal sets, ignoring order and duplicates, so
    /// [B, A] equals [A, B] but null differs from [].
    /// </summary>
    private static bool SameBossSelection(IReadOnlyCollection<string>? left, IReadOnlyCollection<string>? right)
        => left is null ? right is null : right is not null && left.ToHashSet(StringComparer.Ordinal).SetEquals(right);

    /// <summary>
    /// Starts from current so categories not handled here survive, then overwrites a category when
    /// it was edited or differs from its opening value, with missing entries read as Auto.
    /// </summary>
    private Dictionary<string, ReminderSoundChoice> MergeSounds(AppSettings current)
    {
        var merged = new Dictionary<string, ReminderSoundChoice>(current.ReminderSounds);
        foreach (var category in SoundCategories)
            if (editedSoundCategories.Contains(category.Key) || Draft.ReminderSounds.GetValueOrDefault(category.Key, ReminderSoundChoice.Auto)
                != originalAppearance.ReminderSounds.GetValueOrDefault(category.Key, ReminderSoundChoice.Auto))
                merged[category.Key] = Draft.ReminderSounds.GetValueOrDefault(category.Key, ReminderSoundChoice.Auto);
        return merged;
    }

    /// <summary>
    /// Keys found only in current are kept as they are. For keys known to Draft or the snapshot,
    /// Left, Top and Opacity are merged separately, taking Draft's value where it moved from the
    /// snapshot and current's value otherwise.
    /// </summary>
    private Dictionary<string, OverlayWindowPreferences> MergeWindowPreferences(AppSettings current)
    {
        var merged = new Dictionary<string, OverlayWindowPreferences>(current.WindowPreferences);
        foreach (var key in Draft.WindowPreferences.Keys.Union(originalAppearance.WindowPreferences.Keys))
        {
            var draft = WindowPreference(Draft, key);
            var original = WindowPreference(originalAppearance, key);
            var latest = WindowPreference(current, key);
            merged[key] = new OverlayWindowPreferences(
                draft.Left != original.Left ? draft.Left : latest.Left,
                draft.Top != original.Top ? draft.Top : latest.Top,
                editedWindowOpacities.Contains(key) || draft.Opacity != original.Opacity ? draft.Opacity : latest.Opacity);
        }
        return merged;
    }

    /// <summary>
    /// A missing window entry is read as all-null, meaning no stored position and inherited
    /// opacity.
    /// </summary>
    private static OverlayWindowPreferences WindowPreference(AppSettings settings, string key)
        => settings.WindowPreferences.GetValueOrDefault(key) ?? new(null, null, null);

    /// <summary>
    /// Copies new collections, so the result shares no dictionary or list with the appearance
    /// source.
    /// </summary>
    private static AppSettings MergeAppearance(AppSettings current, AppSettings appearance) => current with
    {
        Opacity = appearance.Opacity,
        Scale = appearance.Scale,
        AlwaysOnTop = appearance.AlwaysOnTop,
        Locked = appearance.Locked,
        AutoHide = appearance.AutoHide,
        FamiliarTrackerEnabled = appearance.FamiliarTrackerEnabled,
        NextBossTrackerEnabled = appearance.NextBossTrackerEnabled,
        AbyssFarmTrackerEnabled = appearance.AbyssFarmTrackerEnabled,
        NextBossSelectedIds = appearance.NextBossSelectedIds?.ToList(),
        NextBossSelectedGrades = appearance.NextBossSelectedGrades?.ToList(),
        NextBossWindowScale = appearance.NextBossWindowScale,
        ClickThrough = appearance.ClickThrough,
        VisibleRows = appearance.VisibleRows,
        Theme = appearance.Theme,
        ReminderPosition = appearance.ReminderPosition,
        ClassColors = new(appearance.ClassColors),
        // The other fields this screen edits: colours, hotkeys, metrics and capture.
        PlayerColors = new(appearance.PlayerColors),
        Hotkeys = new(appearance.Hotkeys),
        VisibleMetrics = appearance.VisibleMetrics.ToList(),
        CaptureAdapter = appearance.CaptureAdapter,
        CapturePort = appearance.CapturePort,
        CaptureProfile = appearance.CaptureProfile
    };

    /// <summary>
    /// Updates the swatch, Draft and the text field together. Rewriting ClassColorsText replaces
    /// any unparsed edits in that box, so the next Validate keeps the picked colour.
    /// </summary>
    public void SetClassColor(ColorChoice choice, string color)
    {
        choice.Color = color;
        Draft.ClassColors[choice.Key] = color;
        ClassColorsText = Lines(Draft.ClassColors);
        PreviewRequested?.Invoke();
    }

    private static string Lines(Dictionary<string,string> values) => string.Join(Environment.NewLine, values.Select(p => $"{p.Key}={p.Value}"));
    /// <summary>
    /// Lines are split on CR and LF with empty entries dropped, so blank lines are skipped. A line
    /// without '=' or starting with '=' throws, even if it holds only spaces. Key and value are
    /// trimmed ("Mage = #FF0000" gives "Mage" and "#FF0000"), and a repeated key keeps its last
    /// value.
    /// </summary>
    private static Dictionary<string,string> Parse(string lines, bool colors)
    {
        var result = new Dictionary<string,string>();
        foreach (var raw in lines.Split(new[]{'\r','\n'}, StringSplitOptions.RemoveEmptyEntries))
        {
            int i = raw.IndexOf('='); if (i < 1) throw new ArgumentException($"Ligne invalide : {raw}. Format : nom=valeur");
            var key = raw[..i].Trim(); var value = raw[(i+1)..].Trim();
            // When colours are expected, the value must be accepted by WPF's ColorConverter, and
            // any conversion failure becomes one "invalid colour" error.
            if (colors) { try { ColorConverter.ConvertFromString(value); } catch { throw new ArgumentException($"Couleur invalide : {value}"); } }
            result[key] = value;
        }
        return result;
    }
    /// <summary>
    /// Refreshed by the SelectedWindowKey setter so the next-boss scale control can appear only for
    /// that window.
    /// </summary>
    public bool IsNextBossWindow => SelectedWindowKey == "NextBoss";

    public double NextBossWindowScale
    {
        get => Draft.NextBossWindowScale;
        // Non-finite input falls back to 1.0, and other values are clamped to 0.7–1.6, so 2.0
        // becomes 1.6.
        set => Change(double.IsFinite(value) ? Math.Clamp(value, 0.7, 1.6) : 1.0,
            Draft.NextBossWindowScale, v => Draft.NextBossWindowScale = v);
    }

    public bool NextBossGreen { get => IncludesGrade(BossLootGrade.Green); set => SetGrade(BossLootGrade.Green, value); }
    public bool NextBossBlue { get => IncludesGrade(BossLootGrade.Blue); set => SetGrade(BossLootGrade.Blue, value); }
    public bool NextBossGold { get => IncludesGrade(BossLootGrade.Gold); set => SetGrade(BossLootGrade.Gold, value); }
    public bool NextBossUnknown { get => IncludesGrade(BossLootGrade.Unknown); set => SetGrade(BossLootGrade.Unknown, value); }
    public ObservableCollection<NextBossChoice> NextBossChoices { get; } = [];
    private string nextBossSearch = "";
    public string NextBossSearch
    {
        get => nextBossSearch;
        set { if (Set(ref nextBossSearch, value)) Notify(nameof(FilteredNextBosses)); }
    }
    /// <summary>
    /// A boss shows only when its grade is enabled and its name matches the trimmed,
    /// case-insensitive search.
    /// </summary>
    public IReadOnlyList<NextBossChoice> FilteredNextBosses => NextBossChoices.Where(boss => IncludesGrade(boss.Grade)
        && (string.IsNullOrWhiteSpace(NextBossSearch) || boss.Name.Contains(NextBossSearch.Trim(), StringComparison.CurrentCultureIgnoreCase))).ToArray();
    /// <summary>
    /// The numerator counts bosses both selected and in an enabled grade, and the denominator
    /// counts every choice.
    /// </summary>
    public string NextBossSelectionSummary => $"{NextBossChoices.Count(boss => boss.Selected && IncludesGrade(boss.Grade))} / {NextBossChoices.Count} boss affichables";
    /// <summary>
    /// A null grade list means every grade is enabled.
    /// </summary>
    private bool IncludesGrade(BossLootGrade grade) => Draft.NextBossSelectedGrades is null || Draft.NextBossSelectedGrades.Contains(grade);

    private void SetGrade(BossLootGrade grade, bool enabled)
    {
        if (IncludesGrade(grade) == enabled) return;
        // Null is first expanded to every grade. When all grades are enabled again, the list
        // collapses back to null. For example, from null, disabling Blue stores the remaining
        // grades in enum order, and re-enabling Blue makes the count equal the enum length and
        // stores null.
        var selected = Draft.NextBossSelectedGrades?.ToHashSet()
            ?? Enum.GetValues<BossLootGrade>().ToHashSet();
        if (enabled) selected.Add(grade); else selected.Remove(grade);
        Draft.NextBossSelectedGrades = selected.Count == Enum.GetValues<BossLootGrade>().Length
            ? null : selected.Order().ToList();
        Notify(nameof(NextBossGreen)); Notify(nameof(NextBossBlue)); Notify(nameof(NextBossGold)); Notify(nameof(NextBossUnknown));
        NotifyNextBossChoices(); PreviewRequested?.Invoke();
    }

    /// <summary>
    /// Mirrors SetWorldBosses: deduplicated by key, sorted by name, and reusing existing choices by
    /// key. A reused choice keeps the grade and region it was created with.
    /// </summary>
    private void SetNextBossChoices(IEnumerable<(string Key, string Name)> available)
    {
        synchronizingNextBosses = true;
        try
        {
            var existing = NextBossChoices.ToDictionary(boss => boss.Key, StringComparer.Ordinal);
            NextBossChoices.Clear();
            foreach (var boss in available.DistinctBy(boss => boss.Key).OrderBy(boss => boss.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                var selected = Draft.NextBossSelectedIds is null || Draft.NextBossSelectedIds.Contains(boss.Key, StringComparer.Ordinal);
                if (!existing.TryGetValue(boss.Key, out var choice))
                {
                    // The second colon-separated part of the key is read as the boss id, so a key
                    // whose second part is "123" looks up 123. If that part is missing or not a
                    // number, TryParse leaves the id at 0.
                    _ = int.TryParse(boss.Key.Split(':').ElementAtOrDefault(1), out var bossId);
                    var loot = BossLoot.Lookup(bossId);
                    // When the catalogue has no entry, the grade falls back to Unknown and the
                    // region to null.
                    choice = new NextBossChoice(boss.Key, boss.Name, loot?.Grade ?? BossLootGrade.Unknown, loot?.RegionId, selected, NextBossSelectionChanged);
                }
                else choice.Selected = selected;
                NextBossChoices.Add(choice);
            }
        }
        finally { synchronizingNextBosses = false; }
        NotifyNextBossChoices();
    }

    public void SelectAllNextBosses(bool selected)
    {
        // Null selects every boss, including ones added later, and an empty list selects none. No
        // edit flag exists for this list, because MergeAppearance always copies it from Draft.
        Draft.NextBossSelectedIds = selected ? null : [];
        synchronizingNextBosses = true;
        try { foreach (var boss in NextBossChoices) boss.Selected = selected; }
        finally { synchronizingNextBosses = false; }
        NotifyNextBossChoices(); PreviewRequested?.Invoke();
    }

    private void NextBossSelectionChanged(NextBossChoice boss)
    {
        if (synchronizingNextBosses) return;
        // As with world bosses, a null list is first built from the current ticks, and the result
        // stays an explicit ordinal-sorted list.
        var selected = Draft.NextBossSelectedIds?.ToHashSet(StringComparer.Ordinal)
            ?? NextBossChoices.Where(choice => choice.Selected).Select(choice => choice.Key).ToHashSet(StringComparer.Ordinal);
        if (boss.Selected) selected.Add(boss.Key); else selected.Remove(boss.Key);
        Draft.NextBossSelectedIds = selected.Order(StringComparer.Ordinal).ToList();
        NotifyNextBossChoices(); PreviewRequested?.Invoke();
    }

    private void NotifyNextBossChoices()
    {
        Notify(nameof(FilteredNextBosses));
        Notify(nameof(NextBossSelectionSummary));
    }
}
