using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using SolreDex.App.Platform;
using SolreDex.App.Services;
using SolreDex.Core;
using Path = Avalonia.Controls.Shapes.Path;

namespace SolreDex.App.Views;

/// <summary>
/// The prompter: the active script scrolling behind a small, frameless, always-on-top panel.
/// Its controls are built in PrompterWindow.Tree.cs; this half joins each one to its job.
/// </summary>
public partial class PrompterWindow : Window
{
    /// <summary>The slider height in the style strip: room to grab the small thumb.</summary>
    private const double GripGrab = 24;

    /// <summary>Where the line being read sits, as a share of the window's height.</summary>
    private const double ReadingLine = 0.35;

    /// <summary>The text colours on offer in the style strip.</summary>
    private static readonly string[] Swatches = ["#FFFFFF", "#FFE9A8", "#30E699", "#8FD3FF", "#FFA8C5"];

    private static readonly IBrush Orange = new SolidColorBrush(Color.FromRgb(255, 159, 10));
    private static readonly IBrush Blue = new SolidColorBrush(Color.FromRgb(100, 180, 255));
    private static readonly IBrush Dim = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255));

    private readonly AppModels _models;

    /// <summary>Moves the text without a layout pass: re-arranging a long text on every tick
    /// keeps the UI thread from input.</summary>
    private readonly TranslateTransform _scroll = new();
    private bool? _dismissedSpent;
    private string? _dismissedShareApp;
    private bool _stealthApplied;
    private bool _placed;

    public PrompterWindow(AppModels models)
    {
        _models = models;
        Populate(null!, this);
        Icon = Branding.WindowIcon;
        ScriptText.RenderTransform = _scroll;

        var engine = _models.Engine;
        var settings = _models.Settings;

        PlayButton.Click += (_, _) => engine.TogglePlay();
        ScriptsButton.Click += (_, _) => ScriptsRequested?.Invoke();
        MenuButton.Click += (_, _) => ShowMenu();
        HideButton.Click += (_, _) => Hide();
        StyleButton.Click += (_, _) => ToggleStyleStrip();
        CountdownChip.Click += (_, _) => PlanRequested?.Invoke();
        SeeProButton.Click += (_, _) => PlanRequested?.Invoke();
        PlanNoticeClose.Click += (_, _) => { _dismissedSpent = !_models.Plan.Plan.CanStart; SyncPlan(); };
        ShareNoticeClose.Click += (_, _) => { _dismissedShareApp = _models.Presentation.Snapshot.SharingApp; SyncShare(); };
        StatusLabel.Tapped += (_, _) => { if (_models.Words.Status == WordTracker.TrackerStatus.Unavailable) _models.Words.Retry(); };
        PrevSlideButton.Click += (_, _) => StepSlide(_models.Deck.PreviousSlide);
        NextSlideButton.Click += (_, _) => StepSlide(_models.Deck.NextSlide);

        // The style strip: size, colour and panel opacity, saved as they change.
        StyleSizeSlider.Value = settings.TextSize;
        StyleOpacitySlider.Value = settings.PanelOpacity;
        StyleSizeSlider.ValueChanged += (_, e) => settings.TextSize = Math.Round(e.NewValue);
        StyleOpacitySlider.ValueChanged += (_, e) => settings.PanelOpacity = Math.Round(e.NewValue, 2);
        foreach (var colour in Swatches)
        {
            var swatch = new Button
            {
                Classes = { "swatch" },
                Tag = colour,
                Content = new Ellipse { Width = 14, Height = 14, StrokeThickness = 2, Fill = Avalonia.Media.Brush.Parse(colour) },
                [ToolTip.TipProperty] = "Text colour",
            };
            swatch.Click += (_, _) => settings.TextColor = colour;
            SwatchRow.Children.Add(swatch);
        }

        // Hovering shows the controls and the resize grip; dragging moves or resizes the window.
        PointerEntered += (_, _) => Reveal(true);
        PointerExited += (_, _) => Reveal(false);
        AddHandler(PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            if (ResizeGrip.IsHitTestVisible && ResizeGrip.Bounds.Inflate(6).Contains(e.GetPosition(Root)))
                BeginResizeDrag(WindowEdge.SouthEast, e);
            else
                BeginMoveDrag(e);
        }, RoutingStrategies.Bubble);

        TextCanvas.SizeChanged += (_, _) => Layout();
        ScriptText.SizeChanged += (_, _) => Layout();

        engine.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ScrollEngine.Offset)) Place();
            else SyncRun();
        };
        engine.RanOut += () => { _dismissedSpent = null; SyncPlan(); };
        settings.PropertyChanged += (_, e) =>
        {
            SyncStyle();
            SyncRun();
            if (e.PropertyName == nameof(SettingsStore.HideFromCapture)) ApplyStealth();
        };
        _models.Deck.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DeckController.SlideChangeToken)) engine.BackToTop();
            if (e.PropertyName == nameof(DeckController.PromptText)) ScriptText.Text = _models.Deck.PromptText;
            SyncSlides();
        };
        _models.Plan.PropertyChanged += (_, _) => SyncPlan();
        _models.Presentation.PropertyChanged += (_, _) => SyncShare();
        _models.Voice.PropertyChanged += (_, _) => SyncLevel();
        _models.Words.StatusChanged += (_, _) => Dispatcher.UIThread.Post(SyncRun);
        _models.Words.Position += index => Dispatcher.UIThread.Post(() => FollowWord(index));

        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty) _models.Voice.PrompterVisible = IsVisible;
        };
        Opened += (_, _) => ApplyStealth();
        // Placed once; after that the window stays where the speaker drags it.
        Opened += (_, _) => { if (!_placed) PlaceAtTop(); _placed = true; };

        ScriptText.Text = _models.Deck.PromptText;
        SyncStyle();
        SyncRun();
        SyncSlides();
        SyncPlan();
        SyncShare();
    }

    /// <summary>Opens the app's menu under the menu button.</summary>
    public Func<List<MenuEntry>>? MenuRequested { get; set; }

    public Action? ScriptsRequested { get; set; }

    public Action? PlanRequested { get; set; }

    // The sliders' tracks, in the accent colour: faint at rest, stronger under the pointer.
    private static object BuildSliderTrackFill(IServiceProvider? _) => AccentAt(0x4D);

    private static object BuildSliderTrackFillPointerOver(IServiceProvider? _) => AccentAt(0x73);

    private static object BuildSliderTrackFillPressed(IServiceProvider? _) => AccentAt(0x99);

    private static IBrush AccentAt(byte alpha) => new SolidColorBrush(Branding.AccentColor, alpha / 255d);

    /// <summary>
    /// Every control is a named member of the generated tree; these fetch them from its scope.
    /// </summary>
    private T Part<T>(string name) where T : Control => this.FindControl<T>(name)!;

    private Grid Root => Part<Grid>(nameof(Root));
    private Border Backdrop => Part<Border>(nameof(Backdrop));
    private Canvas TextCanvas => Part<Canvas>(nameof(TextCanvas));
    private TextBlock ScriptText => Part<TextBlock>(nameof(ScriptText));
    private Border CountdownOverlay => Part<Border>(nameof(CountdownOverlay));
    private TextBlock CountdownText => Part<TextBlock>(nameof(CountdownText));
    private StackPanel LevelBeam => Part<StackPanel>(nameof(LevelBeam));
    private Button CountdownChip => Part<Button>(nameof(CountdownChip));
    private TextBlock CountdownChipText => Part<TextBlock>(nameof(CountdownChipText));
    private Border DebugBadge => Part<Border>(nameof(DebugBadge));
    private Ellipse StatusDot => Part<Ellipse>(nameof(StatusDot));
    private TextBlock StatusLabel => Part<TextBlock>(nameof(StatusLabel));
    private StackPanel PanelControls => Part<StackPanel>(nameof(PanelControls));
    private Button PlayButton => Part<Button>(nameof(PlayButton));
    private Path PlayIcon => Part<Path>(nameof(PlayIcon));
    private Path PauseIcon => Part<Path>(nameof(PauseIcon));
    private Button ScriptsButton => Part<Button>(nameof(ScriptsButton));
    private Button StyleButton => Part<Button>(nameof(StyleButton));
    private Button MenuButton => Part<Button>(nameof(MenuButton));
    private Button HideButton => Part<Button>(nameof(HideButton));
    private Border SlideChip => Part<Border>(nameof(SlideChip));
    private Button PrevSlideButton => Part<Button>(nameof(PrevSlideButton));
    private TextBlock SlideCounter => Part<TextBlock>(nameof(SlideCounter));
    private Button NextSlideButton => Part<Button>(nameof(NextSlideButton));
    private TextBlock SlideTitleText => Part<TextBlock>(nameof(SlideTitleText));
    private Ellipse SyncDot => Part<Ellipse>(nameof(SyncDot));
    private TextBlock SyncLabel => Part<TextBlock>(nameof(SyncLabel));
    private Border ShareNotice => Part<Border>(nameof(ShareNotice));
    private TextBlock ShareNoticeText => Part<TextBlock>(nameof(ShareNoticeText));
    private Button ShareNoticeClose => Part<Button>(nameof(ShareNoticeClose));
    private Border PlanNotice => Part<Border>(nameof(PlanNotice));
    private TextBlock PlanNoticeText => Part<TextBlock>(nameof(PlanNoticeText));
    private Button SeeProButton => Part<Button>(nameof(SeeProButton));
    private Button PlanNoticeClose => Part<Button>(nameof(PlanNoticeClose));
    private Border StyleStrip => Part<Border>(nameof(StyleStrip));
    private Slider StyleSizeSlider => Part<Slider>(nameof(StyleSizeSlider));
    private StackPanel SwatchRow => Part<StackPanel>(nameof(SwatchRow));
    private Slider StyleOpacitySlider => Part<Slider>(nameof(StyleOpacitySlider));
    private Path ResizeGrip => Part<Path>(nameof(ResizeGrip));

    private void ShowMenu()
    {
        if (MenuRequested is null) return;
        var flyout = new MenuFlyout();
        foreach (var item in MenuItems(MenuRequested())) flyout.Items.Add(item);
        flyout.ShowAt(MenuButton);
    }

    private static IEnumerable<Control> MenuItems(IEnumerable<MenuEntry> entries) => entries.Select(e =>
    {
        if (e.IsSeparator) return (Control)new Separator();
        var item = new MenuItem { Header = e.Title, IsEnabled = e.Enabled };
        if (e.Checked is { } on) { item.ToggleType = MenuItemToggleType.CheckBox; item.IsChecked = on; }
        if (e.Shortcut is not null) item.InputGesture = KeyGesture.Parse(e.Shortcut);
        if (e.Children is not null) item.ItemsSource = MenuItems(e.Children).ToList();
        if (e.Action is { } action) item.Click += (_, _) => action();
        return item;
    });

    private void ToggleStyleStrip()
    {
        bool open = !StyleStrip.IsVisible;
        StyleStrip.IsVisible = open;
        StyleButton.Classes.Set("selected", open);
        _models.Voice.SettingsOpen = open;
    }

    private void Reveal(bool shown)
    {
        foreach (var part in new Control[] { PanelControls, ResizeGrip })
        {
            part.Opacity = shown ? 1 : 0;
            part.IsHitTestVisible = shown;
        }
    }

    /// <summary>During a live slideshow, stepping by hand holds the slide until the next live change.</summary>
    private void StepSlide(Action step)
    {
        if (_models.Deck.SyncState == SyncState.Live) _models.Deck.FollowBlocked = true;
        step();
    }

    /// <summary>The spoken word goes to the reading line.</summary>
    private void FollowWord(int index)
    {
        var text = ScriptText.Text ?? "";
        if (index < 0 || index > text.Length) return;
        var at = ScriptText.TextLayout.HitTestTextPosition(Math.Max(0, index - 1));
        _models.Engine.FollowTo(at.Top);
    }

    private void Layout()
    {
        ScriptText.Width = Math.Max(40, TextCanvas.Bounds.Width - 56);
        // The run stops once the last line has reached the reading line.
        _models.Engine.Extent = Math.Max(1, ScriptText.Bounds.Height - ScriptText.FontSize * 1.4);
        Place();
    }

    private void Place() => _scroll.Y = TextCanvas.Bounds.Height * ReadingLine - _models.Engine.Offset;

    private void PlaceAtTop()
    {
        if ((Screens.ScreenFromWindow(this) ?? Screens.Primary) is not { } screen) return;
        var area = screen.WorkingArea;
        Position = new PixelPoint(area.X + (area.Width - (int)(Width * screen.Scaling)) / 2, area.Y + (int)(24 * screen.Scaling));
    }

    private void ApplyStealth()
    {
        bool hide = _models.Settings.HideFromCapture;
#if DEBUG
        // A debug build stays visible in recordings, and says so.
        hide = false;
        DebugBadge.IsVisible = true;
#endif
        _stealthApplied = _models.Platform.Stealth.Apply(this, hide) && hide;
        SyncShare();
    }

    private void SyncStyle()
    {
        var s = _models.Settings;
        ScriptText.FontSize = s.TextSize;
        ScriptText.Foreground = Avalonia.Media.Brush.Parse(s.TextColor);
        Backdrop.Opacity = s.PanelOpacity;
        foreach (var swatch in SwatchRow.Children.OfType<Button>())
            ((Ellipse)swatch.Content!).Stroke = (string?)swatch.Tag == s.TextColor ? Branding.Accent : null;
    }

    private void SyncRun()
    {
        var engine = _models.Engine;
        CountdownOverlay.IsVisible = engine.Countdown > 0;
        CountdownText.Text = engine.Countdown.ToString();
        PlayIcon.IsVisible = !engine.IsPlaying;
        PauseIcon.IsVisible = engine.IsPlaying;
        ToolTip.SetTip(PlayButton, (engine.IsPlaying ? "Pause" : "Start scrolling") + "  (" + HotKeyGestures.Text(HotKey.TogglePlay) + ")");

        (string label, IBrush dot) = (engine.IsPlaying, _models.Settings.VoiceFollow, _models.Words.Status) switch
        {
            (false, _, _) => ("paused", Orange),
            (true, _, _) when engine.Countdown > 0 => ("starting", Orange),
            (true, false, _) => ("scrolling", Branding.Accent),
            (true, true, WordTracker.TrackerStatus.Preparing) => ("preparing speech…", Blue),
            (true, true, WordTracker.TrackerStatus.Downloading) => ("downloading speech model", Blue),
            (true, true, WordTracker.TrackerStatus.Unavailable) => ("speech unavailable · tap to retry", Orange),
            _ => ("listening", Blue),
        };
        StatusLabel.Text = label;
        StatusDot.Fill = dot;
    }

    private void SyncSlides()
    {
        var deck = _models.Deck;
        SlideChip.IsVisible = deck.TrackingActive;
        SlideCounter.Text = $"{deck.DisplayIndex + 1}/{deck.SlideCount}";
        PrevSlideButton.IsEnabled = deck.DisplayIndex > 0;
        NextSlideButton.IsEnabled = deck.DisplayIndex < deck.SlideCount - 1;
        SlideTitleText.Text = deck.SlideTitle;
        SlideTitleText.IsVisible = !string.IsNullOrEmpty(deck.SlideTitle);
        bool live = deck.SyncState == SyncState.Live;
        SyncDot.Fill = live ? Branding.Accent : Dim;
        SyncLabel.Text = live ? "Live" : "Manual";
    }

    private void SyncPlan()
    {
        var plan = _models.Plan;
        CountdownChip.IsVisible = plan.Plan.CountdownMinutes is not null;
        CountdownChipText.Text = $"{plan.Plan.CountdownMinutes} min left";
        var notice = plan.Notice;
        PlanNotice.IsVisible = notice is not null && _dismissedSpent != !plan.Plan.CanStart;
        PlanNoticeText.Text = notice;
        SeeProButton.IsVisible = !plan.IsPro;
    }

    private void SyncShare()
    {
        var app = _models.Presentation.Snapshot.SharingApp;
        ShareNotice.IsVisible = app is not null && app != _dismissedShareApp;
        ShareNoticeText.Text = _stealthApplied
            ? $"{app} is running. SolreDex is hidden from its screen sharing and recordings."
            : $"{app} is running. It can see the prompter if you share your screen or record it.";
    }

    private void SyncLevel()
    {
        LevelBeam.IsVisible = _models.Voice.Need != MicDemand.Need.Off;
        double level = _models.Voice.Level;
        for (int i = 0; i < LevelBeam.Children.Count; i++)
        {
            double lit = Math.Clamp(level * LevelBeam.Children.Count - i, 0, 1);
            LevelBeam.Children[i].Height = 4 + 8 * lit;
            LevelBeam.Children[i].Opacity = 0.4 + 0.6 * lit;
        }
    }
}
