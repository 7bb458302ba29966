/*
 * Prepares and starts an update helper for the running meter. PreparePlan revalidates the staged
 * files, checks every path for UNC or link use, hashes each staged file and probes each target
 * folder for write access while holding a per-install mutex. It then writes an embedded PowerShell
 * script and a JSON plan into a fresh folder under the updates cache. CreateStartInfo builds a
 * hidden powershell.exe command that passes the plan's SHA-256. Launch runs both steps, then waits
 * up to ten seconds for the helper's ready.json.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DpsMeter.Desktop.Services.Updates;

public static class UpdateInstaller
{
    private static readonly string[] Scopes = ["Auto", "Tous", "Soi", "Groupe", "Raid", "Selection"];
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    public static PreparedUpdateInstallation PreparePlan(
        StagedUpdate update,
        int parentProcessId,
        string executablePath,
        string dataRoot,
        string scope)
    {
        ArgumentNullException.ThrowIfNull(update);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(parentProcessId);
        // Scope must be one of six fixed values, compared case-sensitively; it is copied into the
        // plan unchanged.
        if (!Scopes.Contains(scope, StringComparer.Ordinal))
            throw new ArgumentException("Filtre d'affichage de mise à jour invalide.", nameof(scope));
        // The staged files are revalidated as a version-1 manifest with URLs not required, so
        // paths, sizes, hashes and duplicates follow the same rules as a downloaded manifest.
        var manifest = UpdateManifestValidator.Validate(new UpdateManifest(
            1,
            "VaeMeter",
            update.Version,
            update.Files), false);
        var exePath = LocalPath(executablePath);
        if (!File.Exists(exePath) || !Path.GetExtension(exePath).Equals(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("L'exécutable à mettre à jour est introuvable.");
        var appDirectory = Path.GetDirectoryName(exePath)!;
        // The trailing separator is trimmed so the value written to the plan and the prefix built
        // by Inside do not depend on how dataRoot ended.
        var dataDirectory = Path.TrimEndingDirectorySeparator(LocalPath(dataRoot));
        var updatesRoot = Path.Combine(dataDirectory, "updates");
        var stagingDirectory = Path.TrimEndingDirectorySeparator(LocalPath(update.Directory));
        if (!Inside(stagingDirectory, updatesRoot) || !Directory.Exists(stagingDirectory))
            throw new InvalidDataException("La mise à jour doit rester dans le cache local de cette session.");
        // GetProcessById throws if no process has this id, so a vanished parent stops preparation
        // before any file is written.
        using var parent = Process.GetProcessById(parentProcessId);
        var parentPath = parent.MainModule?.FileName ?? throw new IOException("Processus du compteur introuvable.");
        var parentPathFull = LocalPath(parentPath);
        // Start time and full path are saved with the id, so the plan names the parent by all
        // three rather than by a possibly reused id.
        var parentStarted = parent.StartTime.ToUniversalTime().Ticks;
        // The uppercased install folder is hashed, so paths that differ only in case share one
        // session-local mutex name.
        var mutexName = @"Local\VaeMeter.Update." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(appDirectory.ToUpperInvariant())));
        using var mutex = new Mutex(false, mutexName);
        var hasMutex = false;
        try
        {
            // WaitOne(0) does not block; an abandoned mutex still counts as owned, so a crashed
            // earlier run does not lock out updates.
            try { hasMutex = mutex.WaitOne(0); } catch (AbandonedMutexException) { hasMutex = true; }
            if (!hasMutex) throw new IOException("Une mise à jour est déjà en cours pour cette installation.");
            foreach (var file in manifest.Files)
            {
                var source = LocalPath(Path.Combine(stagingDirectory, file.Path.Replace('/', Path.DirectorySeparatorChar)));
                // The manifest entry VaeMeter.exe always targets the executable actually running,
                // whatever its file name.
                var destination = file.Path == "VaeMeter.exe" ? exePath : LocalPath(Path.Combine(appDirectory, file.Path.Replace('/', Path.DirectorySeparatorChar)));
                if (source.Equals(destination, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("La source et la destination de mise à jour sont identiques.");
                VerifyFile(source, file);
                // A read-only target fails here, before any helper starts, so the meter keeps
                // running with nothing changed.
                if (File.Exists(destination) && (File.GetAttributes(destination) & FileAttributes.ReadOnly) != 0)
                    throw new UnauthorizedAccessException("L'installation est en lecture seule ; le compteur reste ouvert.");
                ProbeDirectory(Path.GetDirectoryName(destination)!);
            }

            Directory.CreateDirectory(updatesRoot);
            // The updates folder is checked again after creation, so a link found there aborts
            // before anything is written into it.
            LocalPath(updatesRoot);
            var installRoot = Path.Combine(updatesRoot, "install-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(installRoot);
            var scriptPath = Path.Combine(installRoot, "apply-update.ps1");
            using var scriptResource = typeof(UpdateInstaller).Assembly.GetManifestResourceStream("TelraVik.Updates.apply-update.ps1")
                ?? throw new InvalidDataException("Le helper de mise à jour embarqué est absent.");
            using (var reader = new StreamReader(scriptResource, Encoding.UTF8))
                File.WriteAllText(scriptPath, reader.ReadToEnd(), new UTF8Encoding(true));
            var planPath = Path.Combine(installRoot, "install-plan.json");
            // The plan is serialized once, and these same bytes are both written and hashed, so
            // the hash matches the file exactly.
            var planBytes = JsonSerializer.SerializeToUtf8Bytes(new InstallationPlan(
                1, manifest.Version, appDirectory, exePath, dataDirectory, scope, stagingDirectory,
                parentProcessId, parentStarted, parentPathFull, manifest.Files), JsonOptions);
            File.WriteAllBytes(planPath, planBytes);
            var hash = Convert.ToHexString(SHA256.HashData(planBytes));
            return new PreparedUpdateInstallation(planPath, scriptPath, Path.Combine(updatesRoot, "last-install-status.json"), hash);
        }
        finally { if (hasMutex) mutex.ReleaseMutex(); }
    }

    public static ProcessStartInfo CreateStartInfo(PreparedUpdateInstallation prepared)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        var planPath = LocalPath(prepared.PlanPath);
        var scriptPath = LocalPath(prepared.ScriptPath);
        // The script must sit beside install-plan.json, and the hash must be exactly 64 hex
        // characters.
        if (!File.Exists(planPath) || !File.Exists(scriptPath) || Path.GetFileName(planPath) != "install-plan.json" || scriptPath != Path.Combine(Path.GetDirectoryName(planPath)!, "apply-update.ps1") || prepared.PlanSha256.Length != 64 || !prepared.PlanSha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("Plan de mise à jour non préparé.");
        // PowerShell is taken by absolute path under the Windows folder rather than looked up
        // through PATH.
        var powerShell = Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "WindowsPowerShell", "v1.0", "powershell.exe"]);
        var info = new ProcessStartInfo(powerShell)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetDirectoryName(planPath)!
        };
        // ArgumentList quotes each entry separately, so paths with spaces reach the script as
        // single arguments.
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", scriptPath, "-PlanPath", planPath, "-ExpectedPlanSha256", prepared.PlanSha256 })
            info.ArgumentList.Add(argument);
        return info;
    }

    public static Process Launch(StagedUpdate update, int parentProcessId, string executablePath, string dataRoot, string scope)
    {
        var prepared = PreparePlan(update, parentProcessId, executablePath, dataRoot, scope);
        var process = Process.Start(CreateStartInfo(prepared))
            ?? throw new IOException("Le helper de mise à jour n'a pas démarré.");
        var readyPath = Path.Combine(Path.GetDirectoryName(prepared.PlanPath)!, "ready.json");
        var timeout = Stopwatch.StartNew();
        // Polls about every 25 ms. A ready.json is read before HasExited is checked, so a helper
        // that reports and then exits still has its answer used.
        while (timeout.Elapsed < TimeSpan.FromSeconds(10))
        {
            if (File.Exists(readyPath))
            {
                using var ready = JsonDocument.Parse(File.ReadAllText(readyPath));
                // On success the helper is returned still running; the caller owns and must
                // dispose the Process.
                if (ready.RootElement.GetProperty("success").GetBoolean()) return process;
                process.Dispose();
                throw new IOException(ready.RootElement.GetProperty("message").GetString() ?? "La mise à jour n'est pas prête.");
            }
            if (process.HasExited)
            {
                process.Dispose();
                throw new IOException("La préparation de la mise à jour a échoué ; le compteur reste ouvert.");
            }
            Thread.Sleep(25);
        }
        // A helper that never answered must not apply the update after the caller was told it failed.
        process.Kill();
        process.Dispose();
        throw new TimeoutException("Le helper ne répond pas ; le compteur reste ouvert.");
    }

    /// <summary>
    /// Returns the full path after rejecting any path starting with two backslashes, which covers
    /// UNC shares and device paths. It also rejects any existing file or folder on the way to the
    /// root that is a reparse point. Example: C:\a\b\m.exe checks m.exe, C:\a\b, C:\a and C:\, then
    /// stops because C:\ is its own root.
    /// </summary>
    private static string LocalPath(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        var full = Path.GetFullPath(value);
        if (full.StartsWith(@"\\", StringComparison.Ordinal))
            throw new IOException("Un chemin local direct est nécessaire.");
        for (string? checkedPath = full; checkedPath is not null; checkedPath = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(checkedPath)))
        {
            if (Path.Exists(checkedPath) && File.GetAttributes(checkedPath).HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Un chemin de mise à jour ne peut pas traverser un lien de dossier ou de fichier.");
            if (Path.GetPathRoot(checkedPath) == checkedPath) break;
        }
        return full;
    }

    private static bool Inside(string path, string root) => path.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    private static void VerifyFile(string path, UpdateFile file)
    {
        // FileShare.Read lets others read but blocks writers while the file is hashed.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The size check runs first; the hex was already checked by the validator, so
        // FromHexString cannot fail here.
        if (stream.Length != file.SizeBytes || !CryptographicOperations.FixedTimeEquals(SHA256.HashData(stream), Convert.FromHexString(file.Sha256)))
            throw new InvalidDataException("Les fichiers préparés ont changé ; la mise à jour est annulée.");
    }

    /// <summary>
    /// Creates the folder if needed and proves it is writable with a uniquely named file. CreateNew
    /// fails on a name clash, and DeleteOnClose removes the file when the stream is disposed.
    /// </summary>
    private static void ProbeDirectory(string directory)
    {
        LocalPath(directory);
        Directory.CreateDirectory(directory);
        using var stream = new FileStream(Path.Combine(directory, ".vae-write-probe-" + Guid.NewGuid().ToString("N")), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
    }

    /// <summary>
    /// Serialized with camelCase names; these fields are the plan the helper receives.
    /// </summary>
    private sealed record InstallationPlan(int SchemaVersion, long Version, string InstallDirectory, string ExecutablePath, string DataRoot, string Scope,
        string StagingDirectory, int ParentProcessId, long ParentStartedAtTicks, string ParentExecutablePath, IReadOnlyList<UpdateFile> Files);
}

/// <summary>
/// PlanSha256 is the hex hash of install-plan.json as written; the helper refuses any other plan.
/// </summary>
public sealed record PreparedUpdateInstallation(string PlanPath, string ScriptPath, string StatusPath, string PlanSha256);
