using SolreDex.App.Platform;
using SolreDex.Core;

namespace SolreDex.App.Services;

/// <summary>
/// The free plan and the Pro licence, as the plan window and the prompter show them:
/// metered minutes, prices and checkout, and the licence key's offline check and online
/// activation.
/// </summary>
public sealed class PlanCoordinator : ObservableObject
{
    /// <summary>The public half of the key that signs licences. Its private half is kept by nobody.</summary>
    const string LicensePublicKey = "+Ajoa/mPyC0xiRHk1m52FkihLRArLlxLqNLGJ5IT1Yw=";

    public enum LicenseStates { None, Activating, Active, Pending, Expired }

    /// <summary>A line under the key box: green for news, red for a refusal.</summary>
    public sealed record FeedbackLine(string Message, bool Failed);

    readonly SettingsStore _settings;
    readonly PlatformServices _platform;
    readonly LicenseVerifier _verifier;
    readonly ActivationClient _activation;
    LicenseStates _licenseState;
    LicenseInfo? _licenseInfo;
    FeedbackLine? _feedback;
    int _shownSeconds = -1;

    public PlanCoordinator(SettingsStore settings, PlatformServices platform, PolicyConfig policy, AllowanceMeter meter)
    {
        _settings = settings;
        _platform = platform;
        Service = new PlanService(policy, meter);
        _verifier = new LicenseVerifier(LicensePublicKey);
        // A link that isn't absolute, as from a broken override, falls back to the built-in one.
        _activation = new ActivationClient(Uri.TryCreate(policy.ActivationURL, UriKind.Absolute, out var url)
            ? url : new Uri(PolicyConfig.Default.ActivationURL));
        Restore();
    }

    public PlanService Service { get; }
    public PolicyConfig Policy => Service.Policy;
    public ProPrices Prices => Policy.Prices;
    public int FreeMinutes => Policy.FreeMinutesPerMonth;
    public bool IsPro => Service.IsPro;
    public MinutesPlan Plan => Service.Plan;
    public double? SecondsLeft => Plan.SecondsLeft;
    public double LeftFraction => Plan.FractionLeft;
    public string RefreshDayText => Service.NextRefresh.ToString("MMMM d", System.Globalization.CultureInfo.CurrentCulture);

    public string MinutesText => Plan.MinutesLeft switch
    {
        null => "No limit",
        _ when !Plan.CanStart => $"All {FreeMinutes} free minutes used",
        { } left => $"{left} of {FreeMinutes} free minutes left",
    };

    /// <summary>What the speaker should know about the allowance, or null when nothing.</summary>
    public string? Notice
    {
        get
        {
            // Pro has no allowance, so it can always start and is never low.
            var plan = Plan;
            if (!plan.CanStart)
                return $"You've used this month's {FreeMinutes} free minutes. They come back on {RefreshDayText}, or go Pro for no limit.";
            if (plan.IsLow) return $"{MinutesText} this month.";
            return null;
        }
    }

    public LicenseStates LicenseState { get => _licenseState; private set => Set(ref _licenseState, value); }
    public LicenseInfo? LicenseInfo { get => _licenseInfo; private set => Set(ref _licenseInfo, value); }
    public FeedbackLine? Feedback { get => _feedback; private set => Set(ref _feedback, value); }

    /// <summary>Adopts minutes counted by another copy before a run starts.</summary>
    public void Reconcile()
    {
        Service.Meter.Reconcile();
        UsageChanged();
    }

    /// <summary>Tells the windows that usage moved; raised once a whole second.</summary>
    public void UsageChanged()
    {
        int seconds = (int)Service.Usage.Seconds;
        if (seconds == _shownSeconds) return;
        _shownSeconds = seconds;
        Raise(nameof(Plan));
    }

    public void Buy(ProPlan plan)
    {
        if (Policy.CheckoutLink(plan, "plan window") is { } link) _platform.Shell.OpenUrl(link.AbsoluteUri);
    }

    public void ManageSubscription() => _platform.Shell.OpenUrl(Policy.ManageSubscriptionURL);

    /// <summary>Checks a key (or an activation link) offline, then saves it and activates it
    /// online. False, with the reason as feedback, for a key that doesn't verify.</summary>
    public bool Activate(string text)
    {
        var key = LicenseUrl.KeyFrom(text) ?? text.Trim();
        LicenseInfo info;
        try { info = _verifier.Verify(key); }
        catch (LicenseException ex)
        {
            Feedback = new FeedbackLine(ex.Message, true);
            return false;
        }
        _settings.LicenseKey = key;
        _settings.ActivationToken = null;
        LicenseInfo = info;
        Feedback = null;
        _ = ActivateOnlineAsync();
        return true;
    }

    public void RetryActivation()
    {
        if (_settings.LicenseKey is not null) _ = ActivateOnlineAsync();
    }

    public void RemoveKey()
    {
        _settings.LicenseKey = null;
        _settings.ActivationToken = null;
        LicenseInfo = null;
        Feedback = null;
        SetPro(false);
        LicenseState = LicenseStates.None;
    }

    async Task ActivateOnlineAsync()
    {
        var key = _settings.LicenseKey!;
        LicenseState = LicenseStates.Activating;
        var outcome = await _activation.ActivateAsync(key, _platform.Device.HardwareId());
        AppLog.Write("SolreDex ACTIVATE {0}", outcome.GetType().Name);
        switch (outcome)
        {
            case ActivationClient.Outcome.Activated activated:
                _settings.ActivationToken = activated.Token;
                SetPro(true);
                LicenseState = LicenseStates.Active;
                Feedback = new FeedbackLine("Pro is unlocked. Thank you!", false);
                break;
            case ActivationClient.Outcome.Expired:
                SetPro(false);
                LicenseState = LicenseStates.Expired;
                break;
            case ActivationClient.Outcome.Offline or ActivationClient.Outcome.Unavailable:
                LicenseState = LicenseStates.Pending;
                Feedback = new FeedbackLine("Couldn't reach licensing.example. Your key is saved; try again when you're online.", true);
                break;
            default:
                var message = outcome switch
                {
                    ActivationClient.Outcome.InUse => "This key is already in use on another computer. Remove it there first, or reply to your purchase email.",
                    ActivationClient.Outcome.Revoked => "This key has been revoked. Reply to your purchase email for help.",
                    _ => "This key wasn't accepted. Check for a copy/paste error, or reply to your purchase email for help.",
                };
                RemoveKey();
                Feedback = new FeedbackLine(message, true);
                break;
        }
    }

    /// <summary>A stored key is checked again at start; its activation stands if it was confirmed.</summary>
    void Restore()
    {
        if (_settings.LicenseKey is not { } key) return;
        try { LicenseInfo = _verifier.Verify(key); }
        catch (LicenseException)
        {
            RemoveKey();
            return;
        }
        if (_settings.ActivationToken is not null)
        {
            SetPro(true);
            LicenseState = LicenseStates.Active;
        }
        else
        {
            LicenseState = LicenseStates.Pending;
        }
    }

    void SetPro(bool pro)
    {
        if (Service.IsPro == pro) return;
        Service.IsPro = pro;
        Raise(nameof(IsPro));
    }
}
