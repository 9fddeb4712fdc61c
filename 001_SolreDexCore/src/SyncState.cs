namespace SolreDex.Core;

/// <summary>What the prompter's slide sync shows.</summary>
public enum SyncState
{
    /// <summary>No slideshow is running: the speaker steps through the slides.</summary>
    Manual,

    /// <summary>Following a running slideshow.</summary>
    Live,
}

/// <summary>Where the live slide comes from — a running slideshow, in practice.</summary>
public interface ILiveSlideSource
{
    /// <summary>Raised when <see cref="LiveSlide"/> or <see cref="State"/> changes.</summary>
    event Action Changed;

    /// <summary>One-based; null when no slideshow runs.</summary>
    int? LiveSlide { get; }

    SyncState State { get; }
}
