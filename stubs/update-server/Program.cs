// Stand-in for the update server, which cannot be had here. It serves one folder on 127.0.0.1 as a
// manifest (GET /manifest.json) and its files (GET /files/<path>), computing every size and
// SHA-256 from the files it serves. Usage: update-server <folder> <port> <version>
// Point the meter at it with VAEMETER_UPDATE_MANIFEST=http://127.0.0.1:<port>/manifest.json.
using System.Security.Cryptography;

if (args.Length != 3 || !Directory.Exists(args[0]) || !int.TryParse(args[1], out var port) || !long.TryParse(args[2], out var version))
{
    Console.Error.WriteLine("usage: update-server <folder> <port> <version>");
    return 1;
}

var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(args[0])) + Path.DirectorySeparatorChar;
var app = WebApplication.Create();
app.Urls.Add($"http://127.0.0.1:{port}");
app.MapGet("/manifest.json", () => new
{
    schemaVersion = 1,
    product = "VaeMeter",
    version,
    files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).Select(file =>
    {
        var path = Path.GetRelativePath(folder, file).Replace(Path.DirectorySeparatorChar, '/');
        using var stream = File.OpenRead(file);
        return new
        {
            path,
            url = $"http://127.0.0.1:{port}/files/" + string.Join('/', path.Split('/').Select(Uri.EscapeDataString)),
            sizeBytes = stream.Length,
            sha256 = Convert.ToHexString(SHA256.HashData(stream))
        };
    }).ToList()
});
app.MapGet("/files/{**path}", (string path) =>
{
    var file = Path.GetFullPath(Path.Combine(folder, path));
    return file.StartsWith(folder, StringComparison.Ordinal) && File.Exists(file)
        ? Results.File(file, "application/octet-stream")
        : Results.NotFound();
});
app.Run();
return 0;
