namespace SolreDex.App;

/// <summary>
/// One item in the tray context menu. A toggle row carries a check state; an action
/// row runs its closure. Children form a submenu.
/// </summary>
public sealed class MenuEntry
{
    public string Title { get; init; } = "";
    public bool Enabled { get; init; } = true;
    public Action? Action { get; init; }
    /// <summary>
    /// Null means this is not a toggle row. True or false is the check state.
    /// </summary>
    public bool? Checked { get; init; }
    public string? Shortcut { get; init; }
    public List<MenuEntry>? Children { get; init; }
    public bool IsSeparator { get; init; }

    /// <summary>
    /// One shared instance is reused for every separator. Its other properties keep their defaults.
    /// </summary>
    public static MenuEntry Separator { get; } = new() { IsSeparator = true };
}
