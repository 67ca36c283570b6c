/*
 * Drives each licence endpoint through the shared host while the licence service refuses
 * everything, and checks what each call reports. Status, trial, checkout and key actions are
 * checked for the outcome they give. The log endpoints are checked for switching consent, a
 * refused send, and a tail or export that holds the plugin's lines but leaves out other lines of
 * the host's log file.
 */
using System.IO.Compression;
using Cashier.Licensing;
using Xunit;

namespace Cashier.Tests.Api;

/// <summary>The licence page's jobs, at the licence stand-in's refusal.</summary>
[Collection("Host")]
public sealed class LicenseTests(HostFixture host) : ApiTest(host)
{
    [Fact]
    public async Task StatusShowsNoLicenceAndWhy()
    {
        // With no licence at all the mode is None, and the reason must equal the gate's own
        // constant.
        var status = await Call("Cashier/License/Status");
        Assert.Equal("None", (string?)status["Mode"]);
        Assert.Equal(LicenseGate.Reason, (string?)status["Reason"]);
    }

    [Theory]
    [InlineData("Trial")]
    [InlineData("Checkout")]
    public async Task TrialAndPurchaseAreRefused(string flow)
        => Assert.Equal("refused", (string?)(await Call("Cashier/License/" + flow, new { Email = "admin@localhost" }))["Status"]);

    /// <summary>
    /// Every action posts the same key. Only Forget comes back without an error, so the second
    /// assertion expects ActionError to be empty exactly when the result is forgotten; Check, for
    /// example, gives none together with an error.
    /// </summary>
    [Theory]
    [InlineData("Activate", "refused")]
    [InlineData("Check", "none")]
    [InlineData("Deactivate", "none")]
    [InlineData("Claim", "none")]
    [InlineData("Rollback", "none")]
    [InlineData("Update", "none")]
    [InlineData("Forget", "forgotten")]
    public async Task ActionsAnswerWhatBecameOfThem(string action, string result)
    {
        var status = await Call("Cashier/License/" + action, new { Key = "CASHIER-TEST-KEY" });
        Assert.Equal(result, (string?)status["LastAction"]);
        Assert.Equal(result != "forgotten", !string.IsNullOrEmpty((string?)status["ActionError"]));
    }

    [Fact]
    public async Task ConsentTurnsAutomaticLogsOnAndOff()
    {
        // The answer echoes the stored flag, so turning it on and then off shows that both
        // directions take effect, one call each.
        Assert.True((bool)(await Call("Cashier/License/Logs/Consent", new { Enabled = true }))["AutoSendLogs"]!);
        Assert.False((bool)(await Call("Cashier/License/Logs/Consent", new { Enabled = false }))["AutoSendLogs"]!);
    }

    [Fact]
    public async Task SendingLogsIsRefused()
        => Assert.Equal("refused", (string?)(await Call("Cashier/License/Logs/Send", new { }))["Status"]);

    [Fact]
    public async Task TailHoldsThePluginsLinesOnly()
    {
        var text = (string)(await Call("Cashier/License/Logs/Tail"))["Text"]!;
        Assert.Contains("Cashier pornit", text);
        // The host keeps a single file under log/. It is opened with ReadWrite sharing because the
        // running host still has it open for writing.
        var log = Directory.GetFiles(Path.Combine(Host.DataDir, "log")).Single();
        using var file = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        // The first non-empty line that does not mention cashier, in any case, must be missing
        // from the tail. This shows the tail filters the file rather than copying it whole.
        var other = (await file.ReadToEndAsync()).Split('\n').First(l => l.Length > 0 && !l.Contains("cashier", StringComparison.OrdinalIgnoreCase));
        Assert.DoesNotContain(other, text);
    }

    [Fact]
    public async Task ExportZipsOrGzipsThePluginsLines()
    {
        // With no Format the export is a zip holding exactly one entry; Format=gz returns the same
        // lines as a gzip stream.
        using var zip = await Send("Cashier/License/Logs/Export");
        using var archive = new ZipArchive(await zip.Content.ReadAsStreamAsync());
        using (var entry = new StreamReader(archive.Entries.Single().Open()))
        {
            Assert.Contains("Cashier pornit", await entry.ReadToEndAsync());
        }

        using var gz = await Send("Cashier/License/Logs/Export?Format=gz");
        using var unzipped = new StreamReader(new GZipStream(await gz.Content.ReadAsStreamAsync(), CompressionMode.Decompress));
        Assert.Contains("Cashier pornit", await unzipped.ReadToEndAsync());
    }
}
