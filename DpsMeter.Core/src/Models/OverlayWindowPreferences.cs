namespace DpsMeter.Core.Models;

/// <summary>Bounded visual state: where the overlay window sits and how opaque it renders. Nulls are the shipped defaults. Pure data, no clock or I/O; <see cref="Normalize"/> turns it into a renderable value.</summary>
/// <param name="Left">Screen x of the window. Null leaves the shell default.</param>
/// <param name="Top">Screen y of the window. Null leaves the shell default.</param>
/// <param name="Opacity">Render opacity in [0.25, 1]. Null leaves the shell default.</param>
public sealed record OverlayWindowPreferences(
    double? Left = null,
    double? Top = null,
    double? Opacity = null)
{
    /// <summary>Drops non-finite coordinates to null (shipped positioning) and clamps opacity into its contract; everything else passes through untouched.</summary>
    public OverlayWindowPreferences Normalize() => this with
    {
        Left = Left is double left and not double.NaN and not double.PositiveInfinity and not double.NegativeInfinity ? left : null,
        Top = Top is double top and not double.NaN and not double.PositiveInfinity and not double.NegativeInfinity ? top : null,
        Opacity = Opacity is double opacity and not double.NaN and not double.PositiveInfinity and not double.NegativeInfinity
            ? Math.Clamp(opacity, 0.25d, 1d)
            : null,
    };
}
