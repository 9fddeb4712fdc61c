/*
 * Checks that keys written by LicenseIssuer pass LicenseVerifier with their email and plan intact,
 * and that altered keys fail with a named LicenseError. One keypair feeds the shared issuer and
 * verifier.
 */
using SolreDex.Core;

namespace SolreDex.Tests.Core;

public class LicenseTests
{
    // The test's own keypair: the app's verifier key is one nobody holds the private half of.
    static readonly (string Private, string Public) Keys = LicenseIssuer.GenerateKeypair();
    static readonly LicenseIssuer Issuer = new(Keys.Private);
    static readonly LicenseVerifier Verifier = new(Keys.Public);

    [Fact]
    public void IssuedKeysVerifyWithTheirPlan()
    {
        // The surrounding spaces and capitals in the address are expected to be gone once the key
        // is verified.
        var lifetime = Verifier.Verify(Issuer.Issue(" Ann@Example.com "));
        Assert.Equal("ann@example.com", lifetime.Email);
        Assert.False(lifetime.IsSubscription);

        // Passing a subscription id is what makes the verified key report itself as a
        // subscription.
        var yearly = Verifier.Verify(Issuer.Issue("b@example.com", "yearly", subscription: "sub_1"));
        Assert.True(yearly.IsSubscription);
        Assert.Equal("Pro Yearly", yearly.PlanName);
    }

    [Fact]
    public void RefusalsNameTheirReason()
    {
        var key = Issuer.Issue("a@example.com");
        var parts = key.Split('.');
        // Same email, but signed with an unrelated private key.
        var other = new LicenseIssuer(LicenseIssuer.GenerateKeypair().PrivateKey).Issue("a@example.com");

        Assert.Equal(LicenseError.Malformed, Refused("not a key"));
        Assert.Equal(LicenseError.UnsupportedVersion, Refused("TT9." + parts[1] + "." + parts[2]));
        // The first two segments come from the foreign key and the third from ours, so the
        // signature does not match.
        Assert.Equal(LicenseError.BadSignature, Refused(other.Split('.')[0] + "." + other.Split('.')[1] + "." + parts[2]));
        // A subscription prefix on a lifetime payload is not a key any issuer wrote.
        Assert.Equal(LicenseError.Malformed, Refused("TT2." + parts[1] + "." + parts[2]));
    }

    /// <summary>
    /// Returns the error kind carried by the thrown LicenseException.
    /// </summary>
    static LicenseError Refused(string key) => Assert.Throws<LicenseException>(() => Verifier.Verify(key)).Kind;
}
