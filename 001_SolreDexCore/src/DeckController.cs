/*
 * Folds the active script, the slide-sync setting, the follow-blocked flag and the live slide
 * position into the observable properties a prompter shows. Every input change (library, setting,
 * live slide, manual stepping, unblocking) runs Recompute, which rebuilds all outputs at once.
 * Live reports also move the manual position unless following is blocked. SlideChangeToken
 * increments only when the shown unit changes.
 */
using System;
using System.Linq;

namespace SolreDex.Core;

/// <summary>Owns the slide-tracking state machine.
/// Folds four inputs — script identity, the slide-sync setting, the follow-blocked
/// flag, and a live slide position — into one "which body do we show" pair.</summary>
public sealed class DeckController : ObservableObject
{
    readonly LibraryStore _library;
    readonly SettingsStore _settings;
    readonly ILiveSlideSource _sync;

    /// <summary>
    /// Zero-based position, clamped by each Recompute, so stepping past either end snaps back.
    /// </summary>
    int _manualIndex;
    Guid? _lastScriptId;
    string _lastUnitKey = "";

    public string PromptText { get => _promptText; private set => Set(ref _promptText, value); }
    public int SlideChangeToken { get => _slideChangeToken; private set => Set(ref _slideChangeToken, value); }
    public bool TrackingActive { get => _trackingActive; private set => Set(ref _trackingActive, value); }
    public int DisplayIndex { get => _displayIndex; private set => Set(ref _displayIndex, value); }
    public int SlideCount { get => _slideCount; private set => Set(ref _slideCount, value); }
    public string? SlideTitle { get => _slideTitle; private set => Set(ref _slideTitle, value); }
    public SyncState SyncState { get => _syncState; private set => Set(ref _syncState, value); }
    public bool FollowBlocked
    {
        get => _followBlocked;
        // Recompute runs only when Set reports a change.
        set { if (Set(ref _followBlocked, value)) Recompute(); }
    }

    string _promptText = "";
    string? _slideTitle;
    int _slideChangeToken;
    bool _trackingActive;
    int _displayIndex;
    int _slideCount;
    SyncState _syncState;
    bool _followBlocked;

    public DeckController(LibraryStore library, SettingsStore settings, ILiveSlideSource sync)
    {
        _library = library;
        _settings = settings;
        _sync = sync;

        library.Changed += Recompute;
        settings.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(SettingsStore.SlideSync)) Recompute(); };
        sync.Changed += () =>
        {
            // Live slides are one-based: a report of 3 becomes index 2.
            if (sync.LiveSlide is { } live && !_followBlocked)
                _manualIndex = live - 1;
            Recompute();
        };

        Recompute();
    }

    public void NextSlide() { _manualIndex++; Recompute(); }
    public void PreviousSlide() { _manualIndex--; Recompute(); }

    void Recompute()
    {
        var script = _library.ActiveScript;

        // Switching scripts, or to none, starts again at the first slide.
        if (script?.Id != _lastScriptId)
        {
            _lastScriptId = script?.Id;
            _manualIndex = 0;
        }

        var slides = script?.Slides ?? [];
        var tracking = slides.Count > 0 && _settings.SlideSync;
        var index = _manualIndex;
        if (tracking && !_followBlocked && _sync.LiveSlide is { } liveSlide)
            index = liveSlide - 1;
        // With 5 slides, index 7 becomes 4 and -1 becomes 0; with no slides the index is 0.
        index = slides.Count > 0 ? Math.Max(0, Math.Min(index, slides.Count - 1)) : 0;
        // Stored back so the next manual step begins from the shown slide.
        _manualIndex = index;

        string text;
        if (tracking)
        {
            var notes = slides[index].Notes;
            text = notes.Length == 0 ? "(No speaker notes on this slide)" : notes;
        }
        else
        {
            text = script?.Body ?? "";
        }

        // For example "id|True|2"; when not tracking the index is -1, so stepping does not bump
        // the token.
        var key = (script?.Id.ToString() ?? "-") + "|" + tracking + "|" + (tracking ? index : -1);
        if (key != _lastUnitKey)
        {
            _lastUnitKey = key;
            SlideChangeToken++;
        }

        PromptText = text;
        TrackingActive = tracking;
        DisplayIndex = index;
        SlideCount = slides.Count;
        SlideTitle = tracking ? slides[index].Title : null;
        SyncState = _sync.State;
    }
}
