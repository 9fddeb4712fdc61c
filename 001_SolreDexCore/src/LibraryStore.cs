using System.Text.Json;

namespace SolreDex.Core;

/// <summary>
/// The speaker's scripts, kept as JSON and written through on every change.
/// </summary>
public sealed class LibraryStore : ObservableObject
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    readonly string _path;
    List<Script> _scripts = [];
    Guid? _activeScriptId;

    sealed record Document(List<Script> Scripts, Guid? ActiveScriptId);

    public LibraryStore(string path)
    {
        _path = path;
        try
        {
            if (File.Exists(path) && JsonSerializer.Deserialize<Document>(File.ReadAllText(path), Json) is { } doc)
            {
                _scripts = doc.Scripts ?? [];
                _activeScriptId = doc.ActiveScriptId;
            }
        }
        catch (JsonException) { }
        // A new (or unreadable) library starts with one script to read from.
        if (_scripts.Count == 0)
        {
            _scripts.Add(new Script
            {
                Title = "Welcome to SolreDex",
                Body = "This is your prompter. Press play and this text scrolls at a steady pace, or turn on Follow my voice and it moves as you speak.\n\nOpen Scripts to write your own, or import your slides' speaker notes.",
            });
        }
        if (ActiveScript is null) _activeScriptId = _scripts[0].Id;
    }

    public event Action? Changed;

    public IReadOnlyList<Script> Scripts => _scripts;

    public Guid? ActiveScriptId
    {
        get => _activeScriptId;
        set
        {
            if (value is null || _scripts.All(s => s.Id != value)) return;
            if (Set(ref _activeScriptId, value)) Save();
        }
    }

    public Script? ActiveScript => _scripts.FirstOrDefault(s => s.Id == _activeScriptId);

    public string ActiveBody => ActiveScript?.Body ?? "";

    /// <summary>Null leaves a field as it is. A deck's body is pinned to its notes, so an edit
    /// to it is ignored.</summary>
    public void UpdateActive(string? title, string? body)
    {
        if (ActiveScript is not { } script) return;
        var next = script with
        {
            Title = title ?? script.Title,
            Body = body is null || script.IsDeck ? script.Body : body,
        };
        if (next == script) return;
        Replace(next with { UpdatedAt = DateTimeOffset.Now });
    }

    public Guid AddScript()
    {
        var script = new Script { Title = "New script" };
        _scripts.Insert(0, script);
        _activeScriptId = script.Id;
        Save();
        Raise(nameof(ActiveScriptId));
        return script.Id;
    }

    /// <summary>Never deletes the last script; deleting the active one activates its neighbour.</summary>
    public void Delete(Guid id)
    {
        int index = _scripts.FindIndex(s => s.Id == id);
        if (index < 0 || _scripts.Count <= 1) return;
        _scripts.RemoveAt(index);
        bool wasActive = id == _activeScriptId;
        if (wasActive) _activeScriptId = _scripts[Math.Min(index, _scripts.Count - 1)].Id;
        Save();
        if (wasActive) Raise(nameof(ActiveScriptId));
    }

    /// <summary>Reads a presentation's speaker notes into a deck and makes it active; a
    /// presentation imported before updates its deck.</summary>
    /// <exception cref="PptxImportException">The file can't be read as a presentation.</exception>
    public Guid ImportPptx(string path, string? source = null)
    {
        var notes = PptxReader.Read(path);
        return AddDeck(System.IO.Path.GetFileNameWithoutExtension(path), notes,
            source ?? System.IO.Path.GetFileName(path), path);
    }

    /// <summary>A deck from the same presentation file (matched by full path), or else of the
    /// same name, is updated rather than added again.</summary>
    public Guid AddDeck(string name, IReadOnlyList<SlideNote> notes, string source = "PowerPoint", string? deckPath = null)
    {
        deckPath = deckPath is null ? null : System.IO.Path.GetFullPath(deckPath);
        var body = string.Join("\n\n", notes.Select(n => n.Notes).Where(n => n.Length > 0));
        var existing = _scripts.FirstOrDefault(s => s.IsDeck &&
            (deckPath is not null ? s.DeckPath == deckPath : s.Title == name));
        var deck = (existing ?? new Script { Title = name }) with
        {
            Body = body,
            Slides = notes.ToList(),
            DeckSource = source,
            DeckPath = deckPath ?? existing?.DeckPath,
            UpdatedAt = DateTimeOffset.Now,
        };
        if (existing is null) _scripts.Insert(0, deck);
        else _scripts[_scripts.IndexOf(existing)] = deck;
        bool moved = _activeScriptId != deck.Id;
        _activeScriptId = deck.Id;
        Save();
        if (moved) Raise(nameof(ActiveScriptId));
        return deck.Id;
    }

    void Replace(Script script)
    {
        _scripts[_scripts.FindIndex(s => s.Id == script.Id)] = script;
        Save();
    }

    void Save()
    {
        AtomicFile.Write(_path, JsonSerializer.Serialize(new Document(_scripts, _activeScriptId), Json));
        Changed?.Invoke();
    }
}
