/*
 * Tests the update path from manifest to staged files. UpdateManifestValidator is checked
 * directly. UpdateClient runs against an HttpListener on a loopback port, whose background loop
 * serves the bytes registered in routes by path; CheckAsync points VAEMETER_UPDATE_MANIFEST at a
 * manifest built from the files that Serve registered. UpdateCompletionNotice is checked against a
 * status file written into a temporary folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DpsMeter.Desktop.Services.Updates;
using Xunit;

namespace DpsMeter.Tests;

/// <summary>UpdateManifestValidator: the rules a manifest must meet.</summary>
public sealed class UpdateManifestTests
{
    /// <summary>
    /// 64 hex characters, the length of a SHA-256 digest written in hex.
    /// </summary>
    private static readonly string Hash = new('a', 64);

    [Fact]
    public void Validator_refuses_bad_headers_escaping_or_duplicate_paths_bad_hashes_and_missing_addresses()
    {
        UpdateManifest Manifest(params UpdateFile[] files) => new(1, "VaeMeter", 2, files);
        UpdateFile Item(string path, string url = "https://example.test/f", long size = 1, string? sha = null) => new(path, url, size, sha ?? Hash);
        // Both an https and an http loopback address pass, and a valid manifest comes back as the
        // same instance.
        var valid = Manifest(Item("VaeMeter.dll"), Item("Assets/app.ico", "http://127.0.0.1/a"));
        Assert.Same(valid, UpdateManifestValidator.Validate(valid, requireUrls: true));

        // Each entry breaks one rule: schema version, product, version 0 or no files. Then come
        // paths that are empty, use a backslash or a drive, contain .. or ., have an empty segment
        // or a leading slash. The rest have a negative size, a 63-character or non-hex hash, a
        // case-only duplicate path, an ftp address or a relative address.
        UpdateManifest[] refused =
        [
            valid with { SchemaVersion = 2 }, valid with { Product = "Autre" }, valid with { Version = 0 }, Manifest(),
            Manifest(Item("")), Manifest(Item(@"a\b")), Manifest(Item("C:/a")), Manifest(Item("../a")), Manifest(Item("a/./b")),
            Manifest(Item("a//b")), Manifest(Item("/a")), Manifest(Item("a", size: -1)), Manifest(Item("a", sha: new string('a', 63))),
            Manifest(Item("a", sha: new string('g', 64))), Manifest(Item("a"), Item("A")),
            Manifest(Item("a", "ftp://127.0.0.1/a")), Manifest(Item("a", "files/a"))
        ];
        foreach (var manifest in refused)
            Assert.Throws<InvalidDataException>(() => UpdateManifestValidator.Validate(manifest, requireUrls: true));
        // A staged update has its files already: their addresses no longer matter.
        Assert.NotNull(UpdateManifestValidator.Validate(Manifest(Item("a", "files/a")), requireUrls: false));
    }
}

/// <summary>
/// UpdateClient against a loopback server. The client reads VAEMETER_UPDATE_MANIFEST, so every test
/// that sets it lives in this one class, whose tests never run in parallel.
/// </summary>
public sealed class UpdateClientTests : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly Dictionary<string, byte[]> routes = [];
    private readonly string root;
    private readonly string staging = Directory.CreateTempSubdirectory().FullName;

    public UpdateClientTests()
    {
        // Binding port 0 lets the system pick a free port, which is released and then handed to
        // HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(root);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // Registered paths return their bytes; any other path answers 404, which the tests
                // use for a missing manifest.
                if (routes.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                    await context.Response.OutputStream.WriteAsync(body);
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
    }

    public void Dispose()
    {
        // Clearing the variable keeps the manifest address from reaching later tests.
        Environment.SetEnvironmentVariable("VAEMETER_UPDATE_MANIFEST", null);
        listener.Close();
        Directory.Delete(staging, true);
    }

    /// <summary>
    /// Size and hash in the returned entry come from claimedContent when it is given, so a test can
    /// serve bytes that contradict the manifest.
    /// </summary>
    private UpdateFile Serve(string path, string content, string? claimedContent = null)
    {
        var bytes = Encoding.UTF8.GetBytes(content);
        routes["/files/" + path] = bytes;
        var claimed = Encoding.UTF8.GetBytes(claimedContent ?? content);
        return new UpdateFile(path, root + "files/" + path, claimed.Length, Convert.ToHexString(SHA256.HashData(claimed)));
    }

    private async Task<UpdateCheckResult> CheckAsync(long version, params UpdateFile[] files)
    {
        // Serialized with the web defaults; the variable is set before the client is built and
        // checked.
        routes["/manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(new UpdateManifest(1, "VaeMeter", version, files), JsonSerializerOptions.Web);
        Environment.SetEnvironmentVariable("VAEMETER_UPDATE_MANIFEST", root + "manifest.json");
        using var client = new UpdateClient(UpdateBuild.Current);
        return await client.CheckAsync(default);
    }

    [Fact]
    public async Task A_newer_build_is_available_and_stages_every_file_verified()
    {
        var check = await CheckAsync(UpdateBuild.Current + 1, Serve("VaeMeter.dll", "binaire"), Serve("Assets/Updates/apply-update.ps1", "script"));
        Assert.Equal(UpdateCheckStatus.Available, check.Status);

        using var client = new UpdateClient(UpdateBuild.Current);
        // Staging recreates the Assets/Updates subfolder from the manifest path.
        var staged = await client.StageAsync(check.Manifest!, staging, default);
        Assert.Equal(UpdateBuild.Current + 1, staged.Version);
        Assert.Equal("binaire", await File.ReadAllTextAsync(Path.Combine(staging, "VaeMeter.dll")));
        Assert.Equal("script", await File.ReadAllTextAsync(Path.Combine(staging, "Assets", "Updates", "apply-update.ps1")));
    }

    [Fact]
    public async Task A_file_whose_hash_or_size_differs_from_the_manifest_is_refused_and_removed()
    {
        using var client = new UpdateClient(UpdateBuild.Current);
        // Both bodies differ from what the manifest claims, so each StageAsync must throw and no
        // file may remain in staging.
        foreach (var file in new[] { Serve("a.dll", "altéré", claimedContent: "attendu"), Serve("b.dll", "plus long", claimedContent: "plus") })
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => client.StageAsync(new UpdateManifest(1, "VaeMeter", 9, [file]), staging, default));
        }
        Assert.Empty(Directory.GetFiles(staging));
    }

    [Fact]
    public async Task Check_is_up_to_date_for_this_build_and_unavailable_without_a_valid_server()
    {
        Assert.Equal(UpdateCheckStatus.UpToDate, (await CheckAsync(UpdateBuild.Current, Serve("a.dll", "a"))).Status);
        // A newer build listing no files fails the manifest rules and so reads as Unavailable.
        Assert.Equal(UpdateCheckStatus.Unavailable, (await CheckAsync(UpdateBuild.Current + 1)).Status);
        // Without the manifest route the server answers 404.
        routes.Remove("/manifest.json");
        using (var missing = new UpdateClient(UpdateBuild.Current))
            Assert.Equal(UpdateCheckStatus.Unavailable, (await missing.CheckAsync(default)).Status);

        Environment.SetEnvironmentVariable("VAEMETER_UPDATE_MANIFEST", null);
        using var unset = new UpdateClient(UpdateBuild.Current);
        var result = await unset.CheckAsync(default);
        // With no variable set, the client reports that no update server is configured.
        Assert.Equal((UpdateCheckStatus.Unavailable, "Aucun serveur de mises à jour n’est configuré."), (result.Status, result.Message));
    }
}

/// <summary>UpdateCompletionNotice: what apply-update.ps1 reported, told once on the next start.</summary>
public sealed class UpdateCompletionNoticeTests
{
    [Fact]
    public void The_notice_after_an_install_shows_once_and_tells_a_failure()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var status = Path.Combine(folder, "updates", "last-install-status.json");
        Directory.CreateDirectory(Path.GetDirectoryName(status)!);
        List<string> notices = [];
        File.WriteAllText(status, """{"success":true,"version":7,"message":"Mise à jour installée."}""");
        // The first call shows the success text with the displayed version 1.2.0; the second adds
        // nothing, since the notice was already told.
        UpdateCompletionNotice.ShowIfPending(folder, 7, "1.2.0", notices.Add);
        UpdateCompletionNotice.ShowIfPending(folder, 7, "1.2.0", notices.Add);
        File.WriteAllText(status, """{"success":false,"version":7,"message":"Le compteur ne s'est pas fermé."}""");
        // A new failure status is told, with its own message after the fixed prefix.
        UpdateCompletionNotice.ShowIfPending(folder, 7, "1.2.0", notices.Add);
        Directory.Delete(folder, true);
        Assert.Equal(["Vae Meter a été mis à jour en version 1.2.0.", "La mise à jour n’a pas été installée. Le compteur ne s'est pas fermé."], notices);
    }
}
