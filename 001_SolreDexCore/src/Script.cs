namespace SolreDex.Core;

/// <summary>
/// One script in the library. A deck — imported speaker notes — carries its slides and
/// pins its body to them.
/// </summary>
public sealed record Script
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.Now;

    /// <summary>Null for a plain script.</summary>
    public IReadOnlyList<SlideNote>? Slides { get; init; }

    /// <summary>Where the notes came from, shown as "From …": a file's name, or "PowerPoint".</summary>
    public string? DeckSource { get; init; }

    /// <summary>The presentation file a deck was read from, so a second import updates it.</summary>
    public string? DeckPath { get; init; }

    public bool IsDeck => Slides is not null;
}
