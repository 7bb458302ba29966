/*
 * Holds one damage source's display figures: amount, optional hits and rate, share, attribution,
 * and an unknown-source flag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Color = System.Windows.Media.Color;

namespace DpsMeter.Desktop.Presentation;

public sealed record ReceivedSource(
    int Id, string Name, string ClassName, long Amount,
    int? Hits, double? Rate, double Share, bool HasAttribution = true)
{
    public bool IsSourceUnknown { get; init; }
}
