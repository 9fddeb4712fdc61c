/*
 * Bundles the app's stores, engines, services and platform helpers into one positional record so
 * they can be passed around as a single value.
 */
using SolreDex.App.Platform;
using SolreDex.App.Services;
using SolreDex.Core;

namespace SolreDex.App;

/// <summary>
/// Each positional parameter becomes an init-only property and a Deconstruct slot, in this order.
/// </summary>
public sealed record AppModels(
    SettingsStore Settings,
    LibraryStore Library,
    ScrollEngine Engine,
    VoiceActivityEngine Voice,
    PresentationMonitor Presentation,
    SlideSyncService SlideSync,
    DeckController Deck,
    PlanCoordinator Plan,
    UpdateService Updates,
    PlatformServices Platform,
    SpeechModels Models,
    WordTracker Words);
