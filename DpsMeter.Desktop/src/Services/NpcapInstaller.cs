using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using DpsMeter.Capture;
using Microsoft.Win32;

namespace DpsMeter.Desktop.Services;

/// <summary>
/// RestartRequired is a separate outcome from Installed.
/// </summary>
public enum NpcapInstallStatus { Installed, Cancelled, Failed, RestartRequired }
public enum NpcapInstallationState { Available, Missing, Unavailable }

public sealed record NpcapInstallResult(NpcapInstallStatus Status, string Message);

/// <summary>
/// Finds whether the Npcap driver is installed and runs the official installer from the Npcap site.
/// The free installer is interactive and asks for elevation; Windows shows its publisher then.
/// </summary>
public sealed class NpcapInstaller : IDisposable
{
    private static readonly Uri DownloadPage = new("https://npcap.com/#download");
    private static readonly Regex InstallerLink = new("href=\"(?<link>[^\"]*?npcap-[0-9][0-9.]*\\.exe)\"", RegexOptions.IgnoreCase);
    private readonly HttpClient http = new();

    public NpcapInstaller() => http.DefaultRequestHeaders.UserAgent.ParseAdd("VaeMeter");

    /// <summary>
    /// Available needs both the driver's service and the capture library that SharpPcap loads from
    /// the Npcap folder; Unavailable means the system could not be asked.
    /// </summary>
    public static NpcapInstallationState GetInstallationState()
    {
        if (!OperatingSystem.IsWindows()) return NpcapInstallationState.Unavailable;
        try
        {
            using var service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\npcap");
            return service is not null && File.Exists(Path.Combine(Environment.SystemDirectory, "Npcap", "wpcap.dll"))
                ? NpcapInstallationState.Available : NpcapInstallationState.Missing;
        }
        catch (Exception error) when (error is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return NpcapInstallationState.Unavailable;
        }
    }

    /// <summary>
    /// Reads the installer's address from the Npcap download page, downloads it over HTTPS from the
    /// same site and waits for the user to finish it.
    /// </summary>
    public async Task<NpcapInstallResult> InstallAsync(CancellationToken token)
    {
        string? installer = null;
        try
        {
            var page = await http.GetStringAsync(DownloadPage, token);
            var match = InstallerLink.Match(page);
            var address = match.Success ? new Uri(DownloadPage, match.Groups["link"].Value) : null;
            if (address is null || address.Scheme != Uri.UriSchemeHttps || address.Host != DownloadPage.Host)
                return new(NpcapInstallStatus.Failed, "Installateur introuvable. Téléchargez Npcap depuis https://npcap.com/#download.");
            installer = Path.Combine(Path.GetTempPath(), "VaeMeter-" + Path.GetFileName(address.LocalPath));
            await File.WriteAllBytesAsync(installer, await http.GetByteArrayAsync(address, token), token);
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installer) { UseShellExecute = true, Verb = "runas" })
                ?? throw new IOException("L'installateur n'a pas démarré.");
            await process.WaitForExitAsync(token);
            // 3010 is Windows' "success, restart required"; 1 is the installer's cancel.
            if (GetInstallationState() == NpcapInstallationState.Available)
                return process.ExitCode == 3010
                    ? new(NpcapInstallStatus.RestartRequired, "Npcap est installé. Redémarrez Windows pour lire les combats.")
                    : new(NpcapInstallStatus.Installed, "Npcap est installé.");
            return process.ExitCode == 1
                ? new(NpcapInstallStatus.Cancelled, "Installation de Npcap annulée.")
                : new(NpcapInstallStatus.Failed, $"L'installation de Npcap a échoué (code {process.ExitCode}).");
        }
        catch (System.ComponentModel.Win32Exception error) when (error.NativeErrorCode == 1223)
        {
            // ERROR_CANCELLED: the elevation prompt was declined.
            return new(NpcapInstallStatus.Cancelled, "Installation de Npcap annulée.");
        }
        catch (OperationCanceledException)
        {
            return new(NpcapInstallStatus.Cancelled, "Installation de Npcap annulée.");
        }
        catch (Exception error) when (error is HttpRequestException or IOException or System.ComponentModel.Win32Exception)
        {
            return new(NpcapInstallStatus.Failed, "Installation de Npcap impossible : " + error.Message + " Téléchargez-le depuis https://npcap.com/#download.");
        }
        finally
        {
            try { if (installer is not null) File.Delete(installer); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    public void Dispose() => http.Dispose();
}
