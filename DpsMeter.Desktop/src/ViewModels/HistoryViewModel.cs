/*
 * Turns stored combat snapshots into rows for a history list, and builds a per-player DPS
 * comparison between two chosen combats. RefreshAsync reloads combats from the session repository,
 * ClearAsync wipes them and then reloads, and Compare fills the comparison table. A version
 * counter shared by refresh and clear lets only the latest load replace the list.
 */
using System.Collections.ObjectModel;
using DpsMeter.Capture;
using DpsMeter.Core.Models;
using DpsMeter.Desktop.Presentation;
using DpsMeter.Desktop.Services;

namespace DpsMeter.Desktop.ViewModels;

public sealed record HistoryRow(CombatSnapshot Snapshot)
{
    public string Title => Snapshot.Title;
    /// <summary>
    /// Converted to local time and shown day first with a 24-hour clock.
    /// </summary>
    public string Date => Snapshot.StartedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
    public string Duration => MeterProjection.FormatDuration(Snapshot.DurationSeconds);
    public string GroupDps => MeterProjection.FormatAmount(MeterProjection.GroupDps(Snapshot)) + " DPS";

    /// <summary>Origine de lecture du combat (enregistrement local, synthétique ou incomplet).</summary>
    public string Origin => Snapshot.QualityNote?.StartsWith("DÉMONSTRATION") == true
        ? "DÉMO"
        : Snapshot.HasDataLoss ? "⚠ Capture incomplète" : "Combat";
}

public sealed record ComparisonRow(string Player, string First, string Second, string Difference);

public sealed class HistoryViewModel : ObservableObject
{
    private readonly CombatSession session;

    public ObservableCollection<HistoryRow> Combats { get; } = [];
    public ObservableCollection<ComparisonRow> Comparison { get; } = [];
    public string Message { get => message; set => Set(ref message, value); }
    private string message = "Sélectionnez un combat pour le charger, deux pour comparer.";
    /// <summary>
    /// Incremented by every refresh and clear, so a load that finishes after a newer call can tell
    /// it is stale.
    /// </summary>
    private long refreshVersion;

    public HistoryViewModel(CombatSession session) => this.session = session;

    public async Task RefreshAsync()
    {
        try
        {
            var version = ++refreshVersion;
            var loaded = await session.Repository.LoadCombatsAsync();
            // Another refresh or a clear started while this load was awaited, so its results are
            // dropped.
            if (version != refreshVersion) return;
            Combats.Clear();
            // With automatic cleanup on, only the first HistoryLimit combats in the order the
            // repository returns are listed.
            foreach (var value in session.Settings.AutomaticHistoryCleanup ? loaded.Take(session.Settings.HistoryLimit) : loaded)
                Combats.Add(new HistoryRow(value));
        }
        catch (Exception ex) { Message = ex.Message; }
    }

    public async Task ClearAsync()
    {
        try
        {
            // Invalidates any refresh still in flight, so it cannot put back combats loaded before
            // the clear.
            refreshVersion++;
            var removed = await session.Repository.ClearCombatsAsync();
            Comparison.Clear();
            await RefreshAsync();
            Message = removed.ToString() + (removed == 1 ? " combat effacé." : " combats effacés.");
        }
        catch (Exception ex) { Message = ex.Message; }
    }

    public void Compare(CombatSnapshot first, CombatSnapshot second)
    {
        Comparison.Clear();
        // Union removes duplicate names, so a player present in only one combat still gets a row,
        // with "—" on the missing side.
        foreach (var name in first.Participants.Select(p => p.Name).Union(second.Participants.Select(p => p.Name)).Order())
        {
            var firstDps = first.Participants.FirstOrDefault(p => p.Name == name)?.Dps(first.DurationSeconds);
            var secondDps = second.Participants.FirstOrDefault(p => p.Name == name)?.Dps(second.DurationSeconds);
            Comparison.Add(new ComparisonRow(name,
                firstDps is { } a ? MeterProjection.FormatAmount(a) : "—",
                secondDps is { } b ? MeterProjection.FormatAmount(b) : "—",
                firstDps is > 0 && secondDps is { } c ? ((c - firstDps.Value) / firstDps.Value * 100).ToString("+0.0;-0.0;0.0") + " %" : "—"));
        }
        Message = "Comparaison DPS : " + first.Title + " (A) → " + second.Title + " (B).";
    }
}
