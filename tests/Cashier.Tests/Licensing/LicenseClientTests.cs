using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Cashier.Licensing;
using Stubs.Licensing;
using Xunit;

namespace Cashier.Tests.Licensing;

public sealed class LicenseClientTests : IDisposable
{
    /// <summary>
    /// Every folder made by NewDir; Dispose deletes them all.
    /// </summary>
    private readonly List<string> _dirs = [];

    [Fact]
    public async Task ActivationRefusedByTheServiceLeavesThePluginStopped()
    {
        // Read only for its side effect, as HostFixture does, before any call reaches the licence
        // service.
        _ = Stand.LicenseApi;
        LicenseClient? before = LicenseGate.Client;
        LicenseGate.Client = new LicenseClient(NewDir(), "server-1", NewDir());

        try
        {
            // A refused activation leaves mode None, no masked key and the gate closed. It passes
            // the service's message through as ActionError.
            LicenseStatusDto status = (LicenseStatusDto)await new LicenseController()
                .PostLicenseActivate(new PostLicenseActivate { Key = "CASH-0000-0000" });

            Assert.Equal("refused", status.LastAction);
            Assert.Equal(LicensingStub.Message, status.ActionError);
            Assert.Equal("None", status.Mode);
            Assert.Null(status.KeyMasked);
            Assert.False(LicenseGate.AllowsFull);
        }
        finally
        {
            LicenseGate.Client = before;
        }
    }

    [Fact]
    public async Task TrialStartComesBackAsTheServiceAnswered()
    {
        _ = Stand.LicenseApi;
        LicenseClient client = new(NewDir(), "server-1", NewDir());

        JsonObject answer = await client.StartTrialAsync("a@example.com", "monthly", "jf-cashier", "en", default);

        Assert.Equal("refused", (string?)answer["status"]);
        Assert.Equal(403, (int?)answer["http"]);
        Assert.Equal(LicenseMode.None, client.Mode);
    }

    [Fact]
    public async Task UnreachableServiceFails()
    {
        // The handler throws on every request. So activation answers failed, keeps the error text
        // and a check time but no successful check, and a checkout answers status error.
        LicenseClient client = new(NewDir(), "server-1", NewDir(),
            new HttpClient(new Handler(_ => throw new HttpRequestException("connection refused"))));

        Assert.Equal("failed", await client.ActivateAsync("CASH-0000-0000", default));
        Assert.Contains("connection refused", client.State.LastError);
        Assert.NotNull(client.State.LastCheckAt);
        Assert.Null(client.State.LastCheckOkAt);
        Assert.Equal("error", (string?)(await client.StartCheckoutAsync("a@example.com", "monthly", "jf-cashier", null, "en", default))["status"]);
    }

    [Fact]
    public void ModeFollowsTheStoredState()
    {
        JsonObject license = new()
        {
            ["serverId"] = "server-1",
            ["products"] = new JsonArray("jf-cashier"),
            ["status"] = "active",
            ["expiresAt"] = DateTimeOffset.UtcNow.AddYears(1).ToString("O"),
        };

        // Neither a random 64-byte signature nor a non-base64 one verifies. So a licence claiming
        // active on this server for a year still gives only Limited.
        foreach (string signature in new[] { Convert.ToBase64String(RandomNumberGenerator.GetBytes(64)), "not base64!" })
        {
            LicenseState forged = new() { LicenseKey = "CASH-0000-0000", LicenseJson = license.ToJsonString(), Signature = signature };
            Assert.Equal(LicenseMode.Limited, forged.Mode("server-1", "hw"));
        }

        // With no licence stored, a version_not_licensed status gives Locked, and a claim token
        // gives Pending.
        Assert.Equal(LicenseMode.Locked, new LicenseState { LastStatus = "version_not_licensed" }.Mode("server-1", "hw"));
        Assert.Equal(LicenseMode.Pending, new LicenseState { ClaimToken = "claim-1" }.Mode("server-1", "hw"));
    }

    [Fact]
    public async Task UpdateUnpacksOnlyAMatchingPackage()
    {
        byte[] zip = Zip();
        string sha = Convert.ToHexString(SHA256.HashData(zip));

        // Runs twice. The zip's real hash unpacks it into Cashier_9.9.9 and answers updated; a
        // hash of zeros answers failed and leaves the plugins folder empty.
        foreach ((string expectedSha, string result) in new[] { (sha, "updated"), (new string('0', 64), "failed") })
        {
            string data = NewDir(), plugins = NewDir();
            new LicenseState
            {
                LatestVersion = "9.9.9",
                LatestDownloadAllowed = true,
                LatestDownloadUrl = "http://127.0.0.1/Cashier_9.9.9.zip",
                LatestSha256 = expectedSha,
                LatestSize = zip.Length,
            }.Save(data);

            // Every download gets the same zip bytes, so only the expected hash decides the
            // outcome.
            LicenseClient client = new(data, "server-1", plugins,
                new HttpClient(new Handler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(zip) })));

            Assert.Equal(result, await client.UpdateAsync(default));
            Assert.Equal(result == "updated", File.Exists(Path.Combine(plugins, "Cashier_9.9.9", "meta.json")));
            Assert.Equal(result == "updated", Directory.EnumerateFileSystemEntries(plugins).Any());
        }
    }

    public void Dispose()
    {
        foreach (string dir in _dirs)
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    private string NewDir()
    {
        string dir = Directory.CreateTempSubdirectory("cashier-lic-").FullName;
        _dirs.Add(dir);
        return dir;
    }

    /// <summary>
    /// Builds a small package holding just meta.json. leaveOpen keeps the stream readable after the
    /// archive is closed and its directory is written.
    /// </summary>
    private static byte[] Zip()
    {
        using MemoryStream ms = new();

        using (ZipArchive archive = new(ms, ZipArchiveMode.Create, leaveOpen: true))
        using (StreamWriter writer = new(archive.CreateEntry("meta.json").Open()))
        {
            writer.Write("{\"name\":\"Cashier\",\"version\":\"9.9.9\"}");
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Answers each request with the given function, so a test can fix the response or make the
    /// call throw.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(answer(request));
    }
}
