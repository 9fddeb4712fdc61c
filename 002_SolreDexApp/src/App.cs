using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using SolreDex.App.Platform;
using SolreDex.App.Services;
using SolreDex.App.Views;
using SolreDex.Core;

namespace SolreDex.App;

/// <summary>
/// Builds the services, shows the prompter, and keeps running from the tray until Quit.
/// </summary>
public sealed class App : Application
{
    /// <summary>The command line of the first launch; its solredex:// links are handled at start.</summary>
    public static string[] LaunchArgs { get; set; } = [];

    public AppModels Models { get; private set; } = null!;
    public PrompterWindow Prompter { get; private set; } = null!;

    TrayIcon? _tray;

    /// <summary>The open Scripts and Plan windows, one of each at most.</summary>
    public ScriptsWindow? Scripts { get; private set; }
    public PlanWindow? PlanView { get; private set; }

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            desktop.Exit += (_, _) => Stop();
            Launch(PlatformServices.Create());
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Every service, built for real and joined.</summary>
    public static AppModels BuildModels(PlatformServices platform)
    {
        var settings = new SettingsStore(AppPaths.Settings);
        var library = new LibraryStore(AppPaths.Scripts);
        var policy = PolicyConfig.Load(AppPaths.BundledPolicy, AppPaths.PolicyOverride);
        // The second copy lives apart from the data folder, so deleting one refunds nothing.
        var mirror = new FolderSecureStore(Path.Combine(Path.GetDirectoryName(AppPaths.LogDir)!, "store"));
        var meter = new AllowanceMeter(AppPaths.Allowance, [mirror], TimeSpan.FromSeconds(5));
        var plan = new PlanCoordinator(settings, platform, policy, meter);
        var slideSync = new SlideSyncService(platform.PowerPoint, settings, library);
        var deck = new DeckController(library, settings, slideSync);
        // A new live slide lifts a block set by stepping through the slides by hand.
        slideSync.Changed += () => { if (slideSync.LiveSlide is not null) deck.FollowBlocked = false; };
        var models = new SpeechModels(AppPaths.Models);
        var words = new WordTracker(models);
        var voice = new VoiceActivityEngine(settings, platform.Microphone, words, deck);
        // With voice follow the text moves only while the speaker talks: to each recognised
        // word while the tracker listens, else at the set speed.
        var engine = new ScrollEngine(settings, plan)
        {
            MayMove = () => !settings.VoiceFollow || (voice.Talking && words.Status != WordTracker.TrackerStatus.Listening),
        };
        engine.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ScrollEngine.IsPlaying)) voice.SetPlaying(engine.IsPlaying); };
        engine.Restarted += words.Restart;
        return new AppModels(settings, library, engine, voice, new PresentationMonitor(platform.Probe),
            slideSync, deck, plan, new UpdateService(), platform, models, words);
    }

    /// <summary>Starts the program: services, hotkeys, the prompter, the tray, links, updates.</summary>
    public void Launch(PlatformServices platform)
    {
        var m = Models = BuildModels(platform);
        platform.Shell.RegisterUrlScheme();

        // The hotkey service listens through a hidden window of its own.
        platform.HotKeys.Attach(new Window { ShowInTaskbar = false, SystemDecorations = SystemDecorations.None });
        platform.HotKeys.Register(HotKey.TogglePlay, m.Engine.TogglePlay);
        platform.HotKeys.Register(HotKey.ToggleVisibility, ToggleVisibility);
        platform.HotKeys.Register(HotKey.SpeedUp, m.Engine.SpeedUp);
        platform.HotKeys.Register(HotKey.SpeedDown, m.Engine.SpeedDown);
        platform.HotKeys.Register(HotKey.BackToTop, m.Engine.BackToTop);
        // Plain P pauses, but only while a run is going; the rest of the time P is the speaker's.
        m.Engine.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(ScrollEngine.IsPlaying)) return;
            if (m.Engine.IsPlaying) platform.HotKeys.Register(HotKey.PlainP, m.Engine.Pause);
            else platform.HotKeys.Unregister(HotKey.PlainP);
            RefreshTray();
        };

        Prompter = new PrompterWindow(m);
        Prompter.MenuRequested = Menu;
        Prompter.ScriptsRequested = ShowScripts;
        Prompter.PlanRequested = ShowPlan;
        // However the prompter is shown or hidden, the tray's Show/Hide row follows.
        Prompter.PropertyChanged += (_, e) => { if (e.Property == Visual.IsVisibleProperty) RefreshTray(); };
        Prompter.Show();

        _tray = new TrayIcon { Icon = Branding.TrayIcon(platform.Shell.LightTaskbar), ToolTipText = "SolreDex" };
        _tray.Clicked += (_, _) => ShowPrompter();
        TrayIcon.SetIcons(this, [_tray]);
        m.Settings.PropertyChanged += (_, _) => RefreshTray();
        m.Updates.PropertyChanged += (_, _) => RefreshTray();
        RefreshTray();

        SingleInstance.UrlReceived += url => Dispatcher.UIThread.Post(() => HandleUrl(url));
        foreach (var arg in LaunchArgs) HandleUrl(arg);
        _ = m.Updates.CheckAsync();
    }

    /// <summary>solredex://show brings the prompter up; solredex://activate?key=… activates that key.</summary>
    public void HandleUrl(string url)
    {
        if (!url.StartsWith(LicenseUrl.Scheme + "://", StringComparison.OrdinalIgnoreCase)) return;
        AppLog.Write("SolreDex URL {0}", url.Split('?')[0]);
        if (LicenseUrl.KeyFrom(url) is { } key)
        {
            ShowPlan();
            Models.Plan.Activate(key);
        }
        else
        {
            ShowPrompter();
        }
    }

    /// <summary>The rows of the tray menu and of the prompter's menu button.</summary>
    public List<MenuEntry> Menu()
    {
        var m = Models;
        var languages = new List<MenuEntry>
        {
            new() { Title = "Automatic", Checked = m.Settings.SpeechLanguage.Length == 0, Action = () => m.Settings.SpeechLanguage = "" },
        };
        languages.AddRange(SpeechModels.All.Select(l => new MenuEntry
        {
            Title = m.Models.IsReady(l.Code) ? l.Name : $"{l.Name} ({l.SizeText} download)",
            Checked = m.Settings.SpeechLanguage == l.Code,
            Action = () => m.Settings.SpeechLanguage = l.Code,
        }));
        var entries = new List<MenuEntry>
        {
            new() { Title = m.Engine.IsPlaying ? "Pause" : "Play", Action = m.Engine.TogglePlay, Shortcut = HotKeyGestures.Text(HotKey.TogglePlay) },
            new() { Title = Prompter.IsVisible ? "Hide prompter" : "Show prompter", Action = ToggleVisibility, Shortcut = HotKeyGestures.Text(HotKey.ToggleVisibility) },
            MenuEntry.Separator,
            new() { Title = "Scripts…", Action = ShowScripts },
            new() { Title = "Plan…", Action = ShowPlan },
            MenuEntry.Separator,
            new() { Title = "Follow slides", Checked = m.Settings.SlideSync, Action = () => m.Settings.SlideSync = !m.Settings.SlideSync },
            new() { Title = "Follow my voice", Checked = m.Settings.VoiceFollow, Action = () => m.Settings.VoiceFollow = !m.Settings.VoiceFollow },
            new() { Title = "Speech language", Children = languages },
            new()
            {
                Title = "Hide from screen sharing", Checked = m.Settings.HideFromCapture, Enabled = m.Platform.Stealth.IsSupported,
                Action = () => m.Settings.HideFromCapture = !m.Settings.HideFromCapture,
            },
            MenuEntry.Separator,
            new() { Title = "Show log", Action = () => m.Platform.Shell.RevealInFileManager(AppLog.Path) },
        };
        if (m.Updates.IsReady) entries.Add(new() { Title = "Restart to update", Action = () => { Stop(); m.Updates.RestartToUpdate(); } });
        entries.Add(new() { Title = "Quit SolreDex", Action = Quit });
        return entries;
    }

    public void ShowPrompter()
    {
        Prompter.Show();
        Prompter.Activate();
    }

    public void ToggleVisibility()
    {
        if (Prompter.IsVisible) Prompter.Hide();
        else Prompter.Show();
    }

    public void ShowScripts()
    {
        if (Scripts is null)
        {
            Scripts = new ScriptsWindow(Models);
            Scripts.Closed += (_, _) => Scripts = null;
        }
        Scripts.Show();
        Scripts.Activate();
    }

    public void ShowPlan()
    {
        if (PlanView is null)
        {
            PlanView = new PlanWindow(Models);
            PlanView.Closed += (_, _) => PlanView = null;
        }
        PlanView.Show();
        PlanView.Activate();
    }

    void RefreshTray()
    {
        if (_tray is not null) _tray.Menu = NativeMenuOf(Menu());
    }

    static NativeMenu NativeMenuOf(IEnumerable<MenuEntry> entries)
    {
        var menu = new NativeMenu();
        foreach (var e in entries)
        {
            if (e.IsSeparator) { menu.Add(new NativeMenuItemSeparator()); continue; }
            var item = new NativeMenuItem(e.Title) { IsEnabled = e.Enabled };
            if (e.Checked is { } on) { item.ToggleType = NativeMenuItemToggleType.CheckBox; item.IsChecked = on; }
            if (e.Shortcut is not null) item.Gesture = Avalonia.Input.KeyGesture.Parse(e.Shortcut);
            if (e.Children is not null) item.Menu = NativeMenuOf(e.Children);
            if (e.Action is { } action) item.Click += (_, _) => action();
            menu.Add(item);
        }
        return menu;
    }

    /// <summary>Ends a running run, so its minutes are counted, and stores the meter.</summary>
    void Stop()
    {
        Models.Engine.Pause();
        Models.Plan.Service.Meter.Flush();
        Models.Voice.Dispose();
    }

    void Quit()
    {
        AppLog.Write("SolreDex quit");
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) desktop.Shutdown();
        else Stop();
    }
}
