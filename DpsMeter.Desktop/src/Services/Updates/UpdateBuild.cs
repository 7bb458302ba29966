/*
 * Build number passed to UpdateClient, plus the three-part assembly display version.
 */
namespace DpsMeter.Desktop.Services.Updates;

public static class UpdateBuild
{
    public const long Current = 2026_10_29_01;

    public static string DisplayVersion =>
        typeof(UpdateBuild).Assembly.GetName().Version!.ToString(3);
}
