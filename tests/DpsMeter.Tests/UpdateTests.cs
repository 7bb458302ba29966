using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DpsMeter.Desktop.Services.Updates;
using Xunit;

namespace DpsMeter.Tests;

/// <summary>Updates: the manifest rules, a check and a staging against a loopback server, the notice after an install.</summary>
public sealed class UpdateTests : IDisposable
{
    private static readonly byte[] Payload = Encoding.UTF8.GetBytes("nouvelle version");
    private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    private static UpdateFile File(string path, string url = "http://127.0.0.1/f", string? sha256 = null) =>
        new(path, url, Payload.Length, sha256 ?? Convert.ToHexString(SHA256.HashData(Payload)));

    /// <summary>Serves the manifest and one file on 127.0.0.1 for as many requests as asked.</summary>
    private static (string Address, Task Served) Serve(string sha256, int requests)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var address = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(address);
        listener.Start();
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new UpdateManifest(1, "VaeMeter", UpdateBuild.Current + 1,
            [File("VaeMeter.exe", address + "files/VaeMeter.exe", sha256)]), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        var served = Task.Run(async () =>
        {
            for (var i = 0; i < requests; i++)
            {
                var context = await listener.GetContextAsync();
                var body = context.Request.Url!.AbsolutePath == "/manifest.json" ? manifest : Payload;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
            listener.Close();
        });
        return (address + "manifest.json", served);
    }

    [Fact]
    public async Task A_check_finds_the_newer_build_and_staging_keeps_only_files_matching_the_manifest()
    {
        var (address, served) = Serve(Convert.ToHexString(SHA256.HashData(Payload)), 2);
        Environment.SetEnvironmentVariable("VAEMETER_UPDATE_MANIFEST", address);
        using var client = new UpdateClient(UpdateBuild.Current);
        Environment.SetEnvironmentVariable("VAEMETER_UPDATE_MANIFEST", null);
        var check = await client.CheckAsync(default);
        Assert.Equal(UpdateCheckStatus.Available, check.Status);
        var staged = await client.StageAsync(check.Manifest!, folder, default);
        await served;
        Assert.Equal(Payload, System.IO.File.ReadAllBytes(Path.Combine(staged.Directory, "VaeMeter.exe")));

        (address, served) = Serve(new string('0', 64), 2);
        Environment.SetEnvironmentVariable("VAEMETER_UPDATE_MANIFEST", address);
        using var tampered = new UpdateClient(UpdateBuild.Current);
        Environment.SetEnvironmentVariable("VAEMETER_UPDATE_MANIFEST", null);
        var bad = (await tampered.CheckAsync(default)).Manifest!;
        await Assert.ThrowsAsync<InvalidDataException>(() => tampered.StageAsync(bad, Path.Combine(folder, "bad"), default));
        await served;
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(folder, "bad")));
        using var unset = new UpdateClient(UpdateBuild.Current);
        Assert.Equal(UpdateCheckStatus.Unavailable, (await unset.CheckAsync(default)).Status);
    }

    [Theory]
    [InlineData("../VaeMeter.exe")]
    [InlineData("a//b.dll")]
    [InlineData("C:/VaeMeter.exe")]
    [InlineData("dir\\b.dll")]
    public void Manifests_with_paths_leaving_the_install_folder_are_refused(string path) =>
        Assert.Throws<InvalidDataException>(() => UpdateManifestValidator.Validate(new UpdateManifest(1, "VaeMeter", 2, [File(path)]), true));

    [Fact]
    public void Manifests_need_the_product_distinct_paths_and_web_addresses()
    {
        Assert.Throws<InvalidDataException>(() => UpdateManifestValidator.Validate(new UpdateManifest(1, "Autre", 2, [File("a.dll")]), true));
        Assert.Throws<InvalidDataException>(() => UpdateManifestValidator.Validate(new UpdateManifest(1, "VaeMeter", 2, [File("a.dll"), File("A.DLL")]), true));
        Assert.Throws<InvalidDataException>(() => UpdateManifestValidator.Validate(new UpdateManifest(1, "VaeMeter", 2, [File("a.dll", "file:///a.dll")]), true));
        UpdateManifestValidator.Validate(new UpdateManifest(1, "VaeMeter", 2, [File("a.dll", "file:///a.dll")]), false);
    }

    [Fact]
    public void The_notice_after_an_install_shows_once_and_tells_a_failure()
    {
        var status = Path.Combine(folder, "updates", "last-install-status.json");
        Directory.CreateDirectory(Path.GetDirectoryName(status)!);
        List<string> notices = [];
        System.IO.File.WriteAllText(status, """{"success":true,"version":7,"message":"Mise à jour installée."}""");
        UpdateCompletionNotice.ShowIfPending(folder, 7, "1.2.0", notices.Add);
        UpdateCompletionNotice.ShowIfPending(folder, 7, "1.2.0", notices.Add);
        System.IO.File.WriteAllText(status, """{"success":false,"version":7,"message":"Le compteur ne s'est pas fermé."}""");
        UpdateCompletionNotice.ShowIfPending(folder, 7, "1.2.0", notices.Add);
        Assert.Equal(["Vae Meter a été mis à jour en version 1.2.0.", "La mise à jour n’a pas été installée. Le compteur ne s'est pas fermé."], notices);
    }
}
