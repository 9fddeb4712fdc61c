/*
 * Drives the scripts window: creating a script with Ctrl+N, editing it into the library and on
 * disk, switching scripts, and deleting only after the confirm dialog is answered. It also checks
 * that an imported deck's body is read-only and that edits to it are rolled back.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using SolreDex.App.Views;
using SolreDex.Core;

using static SolreDex.Tests.App.TestApp;

namespace SolreDex.Tests.App;

public class ScriptsWindowTests
{
    /// <summary>Answers the open confirm dialog with the button of that name.</summary>
    static void Answer(Window owner, string choice)
    {
        // Jobs are run first so the dialog exists, and Assert.Single requires exactly one owned
        // window.
        TestApp.Run();
        var dialog = Assert.Single(owner.OwnedWindows);
        Click(dialog.GetLogicalDescendants().OfType<Button>().First(b => (string?)b.Content == choice));
        // Running jobs again lets the chosen answer take effect before the caller checks.
        TestApp.Run();
    }

    [AvaloniaFact]
    public void ScriptsAreWrittenSwitchedAndDeletedOnlyWhenConfirmed()
    {
        var m = TestApp.Fresh();
        var window = new ScriptsWindow(m);
        window.Show();
        var welcome = m.Library.ActiveScriptId;

        // Ctrl+N adds a script and makes it the active one.
        window.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.N, KeyModifiers = KeyModifiers.Control });
        Assert.Equal(2, m.Library.Scripts.Count);
        window.TitleBox.Text = "Keynote";
        // Each edit is followed by a run of UI jobs so it reaches the library and the deck.
        TestApp.Run();
        window.BodyBox.Text = "Good morning, everyone.";
        TestApp.Run();
        Assert.Equal("Good morning, everyone.", m.Deck.PromptText);
        Assert.Equal("3 words", window.WordCountText.Text);
        // Reading the store from disk proves the title was saved.
        Assert.Equal("Keynote", new LibraryStore(SolreDex.App.AppPaths.Scripts).ActiveScript!.Title);

        // Row 1 brings back the welcome script, so the new script is listed first.
        window.ScriptsList.SelectedIndex = 1;
        Assert.Equal(welcome, m.Library.ActiveScriptId);

        Click(window.DeleteButton);
        Answer(window, "Cancel");
        Assert.Equal(2, m.Library.Scripts.Count);
        Click(window.DeleteButton);
        Answer(window, "Delete");
        Assert.Equal("Keynote", Assert.Single(m.Library.Scripts).Title);
        // With a single script left, Delete is disabled.
        Assert.False(window.DeleteButton.IsEnabled);
    }

    [AvaloniaFact]
    public void AnImportedDecksBodyCantBeEdited()
    {
        var m = TestApp.Fresh();
        var window = new ScriptsWindow(m);
        window.Show();
        // TestPptx writes a one-slide deck whose notes become the body.
        m.Library.ImportPptx(TestPptx.Write(Path.Combine(TestApp.Root, "Pitch.pptx"), ("Hello", "Welcome, friends.")));
        Assert.True(window.BodyBox.IsReadOnly);
        Assert.False(window.DeckSlot.IsVisible);
        Assert.StartsWith("From Pitch.pptx.", window.DeckInfoText.Text);

        // The edit is rolled back, and the library body is unchanged.
        window.BodyBox.Text = "Something else";
        TestApp.Run();
        Assert.Equal("Welcome, friends.", window.BodyBox.Text);
        Assert.Equal("Welcome, friends.", m.Library.ActiveBody);
    }
}
