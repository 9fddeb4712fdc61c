/*
 * Drives the plan window against a policy override and a pre-filled usage meter. It checks the
 * minutes left, the usage bar, the price, and the checkout link written to the shell log. It also
 * checks that deleting the allowance file does not reset the count. A second test feeds three
 * kinds of bad key through the key box and checks each one's message, and that nothing is stored.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Input;
using SolreDex.App;
using SolreDex.App.Views;
using SolreDex.Core;

namespace SolreDex.Tests.App;

public class PlanWindowTests
{
    [AvaloniaFact]
    public void TheWindowShowsTheMinutesLeftThePolicysPricesAndItsCheckoutLinks()
    {
        TestApp.Fresh();
        // The override sets 20 free minutes and a yearly price of 24.
        File.WriteAllText(AppPaths.PolicyOverride, """{"freeMinutesPerMonth": 20, "prices": {"yearly": 24}, "activationURL": "licensing server"}""");
        var m = SolreDex.App.App.BuildModels(TestApp.Platform());
        // 310 s used of 1200 leaves 890 s, which is 14.83 minutes, shown as 14. The bar holds the
        // fraction left, 890/1200 ≈ 0.74.
        m.Plan.Service.Meter.AddSeconds(5 * 60 + 10);
        // Flush writes the count out, so the rebuild below has something to read.
        m.Plan.Service.Meter.Flush();

        var window = new PlanWindow(m);
        window.Show();
        Assert.Equal("14 of 20 free minutes left", window.MinutesText.Text);
        Assert.Equal(0.74, window.UsageBar.Value, 2);
        Assert.Equal("$24", window.YearlyPrice.Text);

        TestApp.Click(window.YearlyButton);
        Assert.Contains("SHELL open https://vendor.example/buy?plan=yearly&from=plan%20window&prices=2", TestApp.Log());

        // Deleting the file copy refunds nothing: the mirror in the second folder keeps the count.
        File.Delete(AppPaths.Allowance);
        Assert.Equal(14, SolreDex.App.App.BuildModels(TestApp.Platform()).Plan.Plan.MinutesLeft);
    }

    [AvaloniaFact]
    public void EachKindOfBadKeyIsRefusedWithItsMessage()
    {
        var m = TestApp.Fresh();
        var window = new PlanWindow(m);
        window.Show();
        // A key signed by a freshly generated keypair keeps the right shape but fails signature
        // checking.
        var key = new LicenseIssuer(LicenseIssuer.GenerateKeypair().PrivateKey).Issue("a@example.com");
        var parts = key.Split('.');

        foreach (var (text, error) in new[]
        {
            ("hello", LicenseError.Malformed),
            ($"TT3.{parts[1]}.{parts[2]}", LicenseError.UnsupportedVersion),
            ("solredex://activate?key=" + Uri.EscapeDataString(key), LicenseError.BadSignature),
        })
        {
            window.KeyBox.Text = text;
            // Pressing Enter in the key box submits it.
            window.KeyBox.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
            Assert.Equal(LicenseException.Describe(error), window.FeedbackText.Text);
            // The refused text stays in the box so it can be corrected.
            Assert.Equal(text, window.KeyBox.Text);
        }
        Assert.Null(m.Settings.LicenseKey);
        Assert.False(m.Plan.IsPro);
        Assert.True(window.KeyEntryRow.IsVisible);
    }
}
