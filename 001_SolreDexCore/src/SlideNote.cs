namespace SolreDex.Core;

/// <summary>
/// Title and speaker notes for one slide.
/// </summary>
public sealed record SlideNote(int Index, string Title, string Notes);
