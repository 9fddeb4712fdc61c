using SolreDex.Core;

namespace SolreDex.App.Platform;

/// <summary>
/// The PowerPoint automation seam. Only Windows has a working implementation.
/// </summary>
public interface IPowerPointAutomation
{
    /// <summary>A PowerPoint process is running.</summary>
    bool IsRunning { get; }

    /// <summary>
    /// Null means no current slide number could be read.
    /// </summary>
    Task<int?> CurrentSlideAsync();
    Task<OpenDeck> ActivePresentationAsync();
    Task<IReadOnlyList<SlideNote>> ReadNotesAsync();
}

/// <summary>What the prompter sees about the presenter's world.</summary>
public interface IPresentationProbe
{
    /// <summary>
    /// Synchronous, unlike the automation calls above it.
    /// </summary>
    PresentationSnapshot Probe();
}
