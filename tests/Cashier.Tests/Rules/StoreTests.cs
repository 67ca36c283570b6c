/*
 * Checks that SubscriptionStore saves writes to its directory, so a new instance over the same
 * folder reads them back and finds ids regardless of case. Also checks that Secrets keeps its link
 * secret and stored Stripe key across a second Init, and that Mask hides key text. Each test uses
 * its own new temp directory.
 */
using Cashier.Billing;
using Xunit;

namespace Cashier.Tests.Rules;

public sealed class StoreTests
{
    private static string TempDir() => Directory.CreateTempSubdirectory("cashier-store-").FullName;

    [Fact]
    public void Store_KeepsWritesForANewStore_AndFindsIdsInAnyCase()
    {
        var dir = TempDir();
        var now = DateTimeOffset.UtcNow;
        new SubscriptionStore(dir).Write(d => SubscriptionStore.GetOrAdd(d, "ab12cd", "ana", now).Email = "ana@example.org");

        // A second instance over the same folder sees the email only if the first write reached
        // disk.
        var again = new SubscriptionStore(dir);

        // The id was stored as "ab12cd", so this lookup passes only if Find ignores case.
        Assert.Equal("ana@example.org", again.Read(d => SubscriptionStore.Find(d, "AB12CD"))?.Email);
    }

    [Fact]
    public void Secrets_SurviveInit_KeepTheLinkSecret_AndMaskKeys()
    {
        var dir = TempDir();
        try
        {
            Secrets.Init(dir);
            var link = Secrets.Current.LinkSecret;
            Secrets.Update(s => s.StripeSecretKey = "sk_test_0123456789abcdef");

            // Init on the same folder must reload the saved link secret and key, not generate new
            // ones.
            Secrets.Init(dir);

            Assert.False(string.IsNullOrEmpty(link));
            Assert.Equal(link, Secrets.Current.LinkSecret);
            Assert.Equal("sk_test_0123456789abcdef", Secrets.Current.StripeSecretKey);
            Assert.DoesNotContain("0123456789abcdef", Secrets.Mask(Secrets.Current.StripeSecretKey));
            Assert.DoesNotContain("sk_test", Secrets.Mask("sk_test_1"));
            Assert.Equal(string.Empty, Secrets.Mask(null));
        }
        finally
        {
            // The host under test keeps its secrets in the plugin's store folder.
            if (Plugin.Instance is { } plugin)
            {
                // Secrets.Current is static, so this points it back at the plugin's folder instead
                // of the temp one.
                Secrets.Init(plugin.StoreDirectory);
            }
        }
    }
}
