using System.IO;

namespace DpsMeter.Desktop.Services.Updates;

public sealed record UpdateManifest(int SchemaVersion, string Product, long Version, IReadOnlyList<UpdateFile> Files);
/// <summary>
/// Path is relative and uses '/' separators; Sha256 is hex.
/// </summary>
public sealed record UpdateFile(string Path, string Url, long SizeBytes, string Sha256);

/// <summary>
/// The rules UpdateClient and UpdateInstaller rely on. A manifest to download also needs an http(s)
/// address for every file; a staged update has its files already, so their addresses no longer matter.
/// </summary>
public static class UpdateManifestValidator
{
    public static UpdateManifest Validate(UpdateManifest manifest, bool requireUrls)
    {
        if (manifest is not { SchemaVersion: 1, Product: "VaeMeter", Version: > 0, Files.Count: > 0 })
            throw new InvalidDataException("Manifeste de mise à jour invalide.");
        // Windows paths ignore case, so two spellings of one path count as a duplicate.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            // Relative '/' paths without empty, "." or ".." parts stay inside the staging and
            // install folders.
            if (file is not { Path: { Length: > 0 } path, SizeBytes: >= 0, Sha256: { Length: 64 } sha256 }
                || path.IndexOfAny(['\\', ':']) >= 0
                || path.Split('/').Any(part => part is "." or ".." || part.Length == 0 || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                || !sha256.All(Uri.IsHexDigit) || !paths.Add(path)
                || requireUrls && !(Uri.TryCreate(file.Url, UriKind.Absolute, out var url) && (url.Scheme == Uri.UriSchemeHttps || url.Scheme == Uri.UriSchemeHttp)))
                throw new InvalidDataException($"Fichier de mise à jour invalide : {file?.Path}");
        }

        return manifest;
    }
}
