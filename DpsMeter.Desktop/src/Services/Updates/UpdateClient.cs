using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DpsMeter.Core;

namespace DpsMeter.Desktop.Services.Updates;

/// <summary>
/// UpToDate is the zero default of this status.
/// </summary>
public enum UpdateCheckStatus { UpToDate, Available, Unavailable }

/// <summary>
/// Manifest is the one checked, when there was one to read.
/// </summary>
public sealed record UpdateCheckResult(UpdateCheckStatus Status, string Message, UpdateManifest? Manifest = null);

/// <summary>
/// Files were verified against the manifest when they were written under Directory.
/// </summary>
public sealed record StagedUpdate(long Version, IReadOnlyList<UpdateFile> Files, string Directory);

/// <summary>
/// Reads the manifest from the address in VAEMETER_UPDATE_MANIFEST and downloads its files. The
/// code names no server: without that variable every check answers Unavailable.
/// </summary>
public sealed class UpdateClient : IDisposable
{
    private readonly long currentBuild;
    private readonly Uri? manifestAddress;
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public UpdateClient(long currentBuild)
    {
        this.currentBuild = currentBuild;
        Uri.TryCreate(Environment.GetEnvironmentVariable("VAEMETER_UPDATE_MANIFEST"), UriKind.Absolute, out manifestAddress);
    }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken token)
    {
        if (manifestAddress is null)
            return new(UpdateCheckStatus.Unavailable, "Aucun serveur de mises à jour n’est configuré.");
        UpdateManifest manifest;
        try
        {
            manifest = UpdateManifestValidator.Validate(
                await http.GetFromJsonAsync<UpdateManifest>(manifestAddress, token).ConfigureAwait(false)
                    ?? throw new InvalidDataException("Manifeste de mise à jour vide."),
                true);
        }
        // A timeout surfaces as a cancellation of a token nobody cancelled.
        catch (Exception exception) when (exception is HttpRequestException or JsonException or InvalidDataException
            || exception is OperationCanceledException && !token.IsCancellationRequested)
        {
            return new(UpdateCheckStatus.Unavailable, "Le serveur de mises à jour est injoignable pour le moment.");
        }

        return manifest.Version > currentBuild
            ? new(UpdateCheckStatus.Available, "Une mise à jour est disponible.", manifest)
            : new(UpdateCheckStatus.UpToDate, "Vae Meter est à jour.", manifest);
    }

    public async Task<StagedUpdate> StageAsync(UpdateManifest manifest, string directory, CancellationToken token)
    {
        UpdateManifestValidator.Validate(manifest, true);
        directory = Path.GetFullPath(directory);
        foreach (var file in manifest.Files)
        {
            var target = Path.Combine(directory, file.Path.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // The download goes to a side file and replaces the target only once size and hash match.
            var partial = target + ".part";
            using (var response = await http.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                await using var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                long size = 0;
                for (int read; (read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0;)
                {
                    size += read;
                    // A longer body is cut off instead of filling the disk.
                    if (size > file.SizeBytes)
                        break;
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                }

                if (size != file.SizeBytes || !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), Convert.FromHexString(file.Sha256)))
                {
                    output.Close();
                    File.Delete(partial);
                    throw new InvalidDataException($"Le fichier {file.Path} ne correspond pas au manifeste.");
                }
            }

            File.Move(partial, target, true);
        }

        return new StagedUpdate(manifest.Version, manifest.Files, directory);
    }

    public void Dispose() => http.Dispose();
}
