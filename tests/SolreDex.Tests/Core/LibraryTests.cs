/*
 * Exercises LibraryStore persistence against a JSON file in a temporary folder. The store is
 * reopened from disk to prove that edits were saved. PptxReader is also run against decks built by
 * TestPptx.
 */
using SolreDex.Core;

namespace SolreDex.Tests.Core;

public sealed class LibraryTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("solredex-library").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    string Json => Path.Combine(_dir, "scripts.json");

    [Fact]
    public void ScriptsAreAddedEditedDeletedAndReloaded()
    {
        var library = new LibraryStore(Json);
        // A brand-new store starts with exactly one script.
        var first = Assert.Single(library.Scripts).Id;
        var id = library.AddScript();
        Assert.Equal(id, library.ActiveScriptId);
        library.UpdateActive("Keynote", "Hello world.");
        // A null title leaves the earlier title in place and replaces only the body.
        library.UpdateActive(null, "Hello again.");

        var reloaded = new LibraryStore(Json);
        Assert.Equal(2, reloaded.Scripts.Count);
        Assert.Equal(("Keynote", "Hello again."), (reloaded.ActiveScript!.Title, reloaded.ActiveBody));

        // Deleting the active script makes the remaining one active. Deleting that last one still
        // leaves exactly one script on disk.
        reloaded.Delete(id);
        Assert.Equal(first, reloaded.ActiveScriptId);
        reloaded.Delete(first);
        Assert.Single(new LibraryStore(Json).Scripts);
    }

    [Fact]
    public void ADeckIsPinnedAndReimportingUpdatesIt()
    {
        var library = new LibraryStore(Json);
        var path = TestPptx.Write(Path.Combine(_dir, "Talk.pptx"), ("Hi", "Good morning."), ("Bye", "Thanks."));
        var id = library.ImportPptx(path);
        // On a deck-backed script, the typed body is ignored but the title change is kept. The
        // body stays as the slides' notes joined by a blank line.
        library.UpdateActive("My talk", "typed over");
        Assert.Equal(("My talk", "Good morning.\n\nThanks."), (library.ActiveScript!.Title, library.ActiveBody));
        Assert.Equal("Talk.pptx", library.ActiveScript.DeckSource);

        // Rewriting the same file and importing again returns the same id. It replaces the slides
        // rather than adding a third script.
        TestPptx.Write(path, ("Hi", "Good evening."));
        Assert.Equal(id, library.ImportPptx(path));
        Assert.Equal(2, library.Scripts.Count);
        Assert.Equal("Good evening.", Assert.Single(library.ActiveScript!.Slides!).Notes);
    }

    [Fact]
    public void TheReaderGivesNotesInShowOrderAndRefusesOtherFiles()
    {
        // Empty notes stay as an empty string and embedded newlines survive. Index is one-based,
        // in show order.
        var path = TestPptx.Write(Path.Combine(_dir, "deck.pptx"), ("One", "First\nline two"), ("Two", ""), ("Three", "Last"));
        var notes = PptxReader.Read(path);
        Assert.Equal(["One", "Two", "Three"], notes.Select(n => n.Title));
        Assert.Equal(["First\nline two", "", "Last"], notes.Select(n => n.Notes));
        Assert.Equal([1, 2, 3], notes.Select(n => n.Index));

        var text = Path.Combine(_dir, "notes.pptx");
        // A file with the right extension but no zip content must fail with a message that names
        // the file. A missing file must also throw PptxImportException.
        File.WriteAllText(text, "not a zip");
        Assert.Contains("notes.pptx", Assert.Throws<PptxImportException>(() => PptxReader.Read(text)).Message);
        Assert.Throws<PptxImportException>(() => PptxReader.Read(Path.Combine(_dir, "missing.pptx")));
    }
}
