namespace DpsMeter.Desktop.ViewModels;

/// <summary>
/// One labelled value of the detail statistics list.
/// </summary>
public sealed record StatisticRow(string Name, string Value);
