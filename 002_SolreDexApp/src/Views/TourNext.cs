namespace SolreDex.App.Views;

/// <summary>
/// What the first-run tour offers once its last step settles.
/// </summary>
public enum TourNext { OpenPrompter, OpenScripts }
