/*
 * Checks how PolicyConfig layers an override file over a bundled JSON file, and how it builds the
 * checkout link from the configured URL.
 */
using SolreDex.Core;

namespace SolreDex.Tests.Core;

public sealed class PolicyTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("solredex-policy").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    string Write(string name, string json)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, json);
        return path;
    }

    [Fact]
    public void TheOverrideWinsFieldByFieldAndABrokenLayerIsSkipped()
    {
        var bundled = Write("bundled.json", """{"freeMinutesPerMonth": 45, "checkoutURL": "https://shop.example/buy"}""");
        // The override's 60.0 is accepted for a whole-minute field. Nested prices merge key by
        // key, so the yearly price changes while the monthly price keeps its default of 7.99.
        var over = Write("override.json", """{"freeMinutesPerMonth": 60.0, "prices": {"yearly": 19}}""");
        var policy = PolicyConfig.Load(bundled, over);
        Assert.Equal(60, policy.FreeMinutesPerMonth);
        Assert.Equal("https://shop.example/buy", policy.CheckoutURL);
        Assert.Equal(19, policy.Prices.Yearly);
        Assert.Equal(7.99, policy.Prices.Monthly);

        // A layer whose field has the wrong type is dropped whole, leaving the bundled 45.
        var broken = Write("broken.json", """{"freeMinutesPerMonth": "lots"}""");
        Assert.Equal(45, PolicyConfig.Load(bundled, broken).FreeMinutesPerMonth);
    }

    [Fact]
    public void CheckoutLinkNamesThePlanAndKeepsTheQuery()
    {
        var policy = PolicyConfig.Default with { CheckoutURL = "https://shop.example/buy?ref=app" };
        // The existing query is kept and plan, from and prices are appended, with the space
        // percent-encoded.
        Assert.Equal("https://shop.example/buy?ref=app&plan=yearly&from=plan%20window&prices=2",
            policy.CheckoutLink(ProPlan.Yearly, "plan window")!.AbsoluteUri);
        // A file URL gives no link at all.
        Assert.Null((policy with { CheckoutURL = "file:///tmp/x" }).CheckoutLink(ProPlan.Monthly, "x"));
    }
}
