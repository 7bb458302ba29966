namespace DpsMeter.Desktop.Services.Updates;

public sealed record UpdateManifest(int SchemaVersion, string Product, long Version, IReadOnlyList<UpdateFile> Files);
/// <summary>
/// Path is relative and uses '/' separators; Sha256 is hex.
/// </summary>
public sealed record UpdateFile(string Path, string Url, long SizeBytes, string Sha256);
