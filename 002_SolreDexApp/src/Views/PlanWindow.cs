/*
 * Builds the plan and license window. The constructor fills the price labels once from the plan
 * model and wires the buttons to buying, activating, retrying, managing a subscription and
 * removing a key. After that, Sync redraws every status area whenever the plan model raises
 * PropertyChanged. The window subscribes to that event and unsubscribes on Closed, so the shared
 * model stops calling into a closed window. Most handlers only call the model, and the display
 * changes come from Sync.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using SolreDex.Core;
using SolreDex.App.Services;

namespace SolreDex.App.Views;

public partial class PlanWindow : Window
{
    private readonly AppModels _models;

    public PlanWindow(AppModels models)
    {
        _models = models;
        InitializeComponent();
        Icon = Branding.WindowIcon;
        Logo.Source = Branding.AppIcon;

        var prices = _models.Plan.Prices;
        MonthlyPrice.Text = ProPrices.Format(prices.Monthly);
        MonthlyNote.Text = ProPrices.Format(prices.FirstMonth) + " for your first month";
        YearlyPrice.Text = ProPrices.Format(prices.Yearly);
        YearlyBadge.Text = $"Save {prices.YearlySavingsPercent}%";
        LifetimePrice.Text = ProPrices.Format(prices.Lifetime);

        MonthlyButton.Click += (_, _) => _models.Plan.Buy(ProPlan.Monthly);
        YearlyButton.Click += (_, _) => _models.Plan.Buy(ProPlan.Yearly);
        LifetimeButton.Click += (_, _) => _models.Plan.Buy(ProPlan.Lifetime);
        ActivateButton.Click += (_, _) => ActivateKey();
        KeyBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) ActivateKey(); };
        // Activate is enabled only while the box holds non-whitespace text. ActivateKey still
        // checks for empty input, because the Enter key bypasses the button.
        KeyBox.TextChanged += (_, _) => ActivateButton.IsEnabled = !string.IsNullOrWhiteSpace(KeyBox.Text);
        RetryButton.Click += (_, _) => _models.Plan.RetryActivation();
        ManageButton.Click += (_, _) => _models.Plan.ManageSubscription();
        RemoveKeyButton.Click += async (_, _) =>
        {
            var choice = await Dialogs.ShowAsync(
                this,
                "Remove this key?",
                _models.Plan.IsPro
                    ? $"Pro turns off on this PC, back to {_models.Plan.FreeMinutes} free minutes a month. The key stays yours — paste it again any time."
                    : "The key stays yours — paste it again any time.",
                new[] { "Remove", "Keep" });
            // Only a result of 0, the first label "Remove", removes the key. Any other result
            // keeps it.
            if (choice == 0)
            {
                _models.Plan.RemoveKey();
            }
        };

        _models.Plan.PropertyChanged += OnPlanChanged;
        Closed += (_, _) => _models.Plan.PropertyChanged -= OnPlanChanged;

        // Draws the initial state, since no change event has fired yet.
        Sync();
    }

    private void ActivateKey()
    {
        // Null text becomes empty and whitespace-only text trims to empty, so Activate is never
        // called with blank input.
        var text = KeyBox.Text?.Trim() ?? "";
        if (text.Length == 0)
        {
            return;
        }
        // The box is cleared only on success, so a rejected key stays there for editing.
        if (_models.Plan.Activate(text))
        {
            KeyBox.Text = "";
        }
    }

    private void OnPlanChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Sync();

    private static readonly Avalonia.Media.IBrush Orange = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(255, 159, 10));
    private static readonly Avalonia.Media.IBrush Red = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(255, 107, 107));

    private void Sync()
    {
        var plan = _models.Plan;

        // PlanName falls back to "Pro" when license info or its name is missing.
        HeaderTitle.Text = plan.IsPro ? "SolreDex " + (plan.LicenseInfo?.PlanName ?? "Pro") : "SolreDex Free";
        // The licensed subtitle needs both Pro and non-null LicenseInfo. Pro without info falls
        // through to the free-minutes text.
        HeaderSubtitle.Text = plan.IsPro switch
        {
            true when plan.LicenseInfo is { } licensed => $"Licensed to {licensed.Email} · no limits",
            _ => $"Every feature, {plan.FreeMinutes} free minutes a month. Pro has no limit.",
        };

        NoticeCard.IsVisible = plan.Notice != null;
        NoticeText.Text = plan.Notice;

        UsageCard.IsVisible = !plan.IsPro;
        OptionsPanel.IsVisible = !plan.IsPro;
        if (!plan.IsPro)
        {
            UsageDate.Text = "Refreshes on " + plan.RefreshDayText;
            UsageBar.Value = plan.LeftFraction;
            // A null SecondsLeft is compared as 1, so it counts as inside the countdown whenever
            // CountdownSeconds is at least 1. For example, with a threshold of 300, a value of 300
            // left turns the bar orange and 301 keeps the accent colour.
            UsageBar.Foreground = (plan.SecondsLeft ?? 1) <= MinutesPlan.CountdownSeconds ? Orange : Branding.Accent;
            MinutesText.Text = plan.MinutesText;
            UsageCaption.Text = "Time counts only while the script moves. The last five minutes count down in the prompter, and it stops at zero.";
        }

        var state = plan.LicenseState;
        var info = plan.LicenseInfo;
        // None shows the key entry row and caption, and every other state shows the status row
        // instead, so exactly one of the two rows is visible.
        LicenseTitle.Text = state == PlanCoordinator.LicenseStates.None ? "Have a license key?" : "License";
        LicenseStatusRow.IsVisible = state != PlanCoordinator.LicenseStates.None;
        KeyEntryRow.IsVisible = state == PlanCoordinator.LicenseStates.None;
        KeyEntryCaption.IsVisible = state == PlanCoordinator.LicenseStates.None;
        CheckingSpinner.IsVisible = state == PlanCoordinator.LicenseStates.Activating;
        // Manage appears only for an active subscription. Lifetime keys or missing info hide it.
        ManageButton.IsVisible = state == PlanCoordinator.LicenseStates.Active && (info?.IsSubscription ?? false);
        RetryButton.IsVisible = state == PlanCoordinator.LicenseStates.Pending;
        // Removal is hidden while Activating and when there is no key.
        RemoveKeyButton.IsVisible = state is PlanCoordinator.LicenseStates.Active or PlanCoordinator.LicenseStates.Pending or PlanCoordinator.LicenseStates.Expired;
        LicenseText.Text = state switch
        {
            PlanCoordinator.LicenseStates.Active => ActiveText(info),
            PlanCoordinator.LicenseStates.Activating => "Checking with licensing.example…",
            PlanCoordinator.LicenseStates.Pending => "Key saved" + (info == null ? "" : " for " + info.Email) + " — not confirmed on this PC yet.",
            PlanCoordinator.LicenseStates.Expired => "Your " + (info?.PlanName ?? "Pro") + " subscription has ended. Choose a plan above to come back to Pro.",
            _ => "",
        };

        var feedback = plan.Feedback;
        // When feedback is null, the text and colour from the last message are left in place, only
        // hidden.
        FeedbackText.IsVisible = feedback != null;
        if (feedback != null)
        {
            FeedbackText.Text = feedback.Message;
            FeedbackText.Foreground = feedback.Failed ? Red : Branding.Accent;
        }
    }

    private static string ActiveText(LicenseInfo? info)
    {
        // Missing info is treated the same as a non-subscription key, so both read as a permanent
        // unlock.
        if (info == null || !info.IsSubscription)
        {
            return "Pro is unlocked on this PC, for good.";
        }
        // Compares the raw plan value with the yearly one. Any other value, including an unknown
        // plan, reads "every month".
        var cadence = info.Plan == ProPlan.Yearly.RawValue() ? "every year" : "every month";
        return info.PlanName + " is unlocked on this PC and renews " + cadence + " until you cancel.";
    }
}
