/*
 * Shows the script library from the shared models and lets the user browse, edit, add, delete and
 * import scripts. Edits made in the controls go to the library through UpdateActive,
 * ActiveScriptId, AddScript, Delete, ImportPptx and AddDeck. The library's Changed and
 * PropertyChanged events then redraw the list and the editor. Every write this code makes into the
 * controls runs inside Sync, so the control handlers see Syncing and do not echo the value back
 * into the library. Slides come in either from a picked .pptx file or from the presentation
 * PowerPoint has open, which uses the saved file when possible and falls back to reading the notes
 * live.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using SolreDex.App.Platform;
using SolreDex.Core;

namespace SolreDex.App.Views;

/// <summary>
/// Your library: the speaker-notes scripts you can send up to the prompter.
/// Every change saves itself as you type; nothing is lost when this closes.
/// </summary>
public partial class ScriptsWindow : Window
{
    private readonly AppModels _models;
    /// <summary>
    /// This is a counter rather than a bool because Sync calls nest: RefreshList runs SelectActive
    /// inside its own Sync. The depth goes 1, 2, back to 1, so the outer sync is still muted after
    /// the inner one finishes.
    /// </summary>
    private int _syncDepth; // > 0 while we're pushing library state into the controls

    private bool Syncing => _syncDepth > 0;

    private void Sync(Action action)
    {
        _syncDepth++;
        try
        {
            action();
        }
        finally
        {
            // The decrement is in finally so a throwing action cannot leave every handler muted
            // for good.
            _syncDepth--;
        }
    }

    public ScriptsWindow(AppModels models)
    {
        _models = models;
        InitializeComponent();
        Icon = Branding.WindowIcon;

        // The first fill happens before any handler is attached, so it cannot write anything back.
        RefreshList();
        RefreshEditor();

        // A general change rebuilds both the list and the editor. A change of ActiveScriptId only
        // moves the selection and reloads the editor, because the rows themselves are unchanged.
        Action changed = () => { RefreshList(); RefreshEditor(); };
        System.ComponentModel.PropertyChangedEventHandler activeMoved = (_, e) =>
        {
            if (e.PropertyName == nameof(LibraryStore.ActiveScriptId))
            {
                SelectActive();
                RefreshEditor();
            }
        };
        _models.Library.Changed += changed;
        _models.Library.PropertyChanged += activeMoved;
        // The library outlives this window, so a closed window lets go of it.
        Closed += (_, _) => { _models.Library.Changed -= changed; _models.Library.PropertyChanged -= activeMoved; };

        // List ←→ library.
        ScriptsList.SelectionChanged += (_, _) =>
        {
            if (Syncing)
            {
                return;
            }
            // A null selection, which appears while ItemsSource is being replaced, fails the
            // pattern and is ignored. The id comparison avoids reassigning the id that is already
            // active.
            if (ScriptsList.SelectedItem is Row r && r.Id != _models.Library.ActiveScriptId)
            {
                _models.Library.ActiveScriptId = r.Id;
            }
        };

        // Editor → library.
        TitleBox.TextChanged += (_, _) =>
        {
            if (Syncing)
            {
                return;
            }
            // Only the title is sent; the body argument is null here, while the body handler below
            // sends null for the title instead.
            _models.Library.UpdateActive(TitleBox.Text ?? "", null);
        };
        BodyBox.TextChanged += (_, _) =>
        {
            if (Syncing)
            {
                return;
            }
            var typed = BodyBox.Text ?? "";
            // An equal body is not sent to the library; only the word count is refreshed.
            if (typed == _models.Library.ActiveBody)
            {
                // already what the library holds — nothing to persist
                UpdateWordCount();
                return;
            }
            _models.Library.UpdateActive(null, typed);
            // Imported decks pin their body: the library ignores the edit. Put the pinned
            // text back rather than let the editor show words that were never saved.
            var kept = _models.Library.ActiveBody;
            if (BodyBox.Text != kept)
            {
                Sync(() =>
                {
                    BodyBox.Text = kept;
                    // The restore runs inside Sync so that setting Text does not re-enter this
                    // handler. The caret is put at the end of the restored text.
                    BodyBox.CaretIndex = kept.Length;
                });
            }
            UpdateWordCount();
        };

        AddButton.Click += (_, _) => AddScript();
        DeleteButton.Click += async (_, _) => await ConfirmDeleteActiveAsync();
        ScriptsList.KeyDown += async (_, e) =>
        {
            // With the list focused, both Delete and Backspace ask to delete. Handled stops the
            // key from routing any further.
            if (e.Key == Key.Delete || e.Key == Key.Back)
            {
                e.Handled = true;
                await ConfirmDeleteActiveAsync();
            }
        };
        KeyDown += (_, e) =>
        {
            // Exact equality with Control means chords such as Ctrl+Shift+N do not add a script.
            if (e.Key == Key.N && e.KeyModifiers == KeyModifiers.Control)
            {
                e.Handled = true;
                AddScript();
            }
        };

        // Bring in slides: one saved .pptx, or the presentation already open in PowerPoint.
        ImportPptxItem.Click += async (_, _) => await ImportPptxAsync();
        ImportOpenPptItem.Click += async (_, _) => await ImportOpenPowerPointAsync();
        SlotImportPptxItem.Click += async (_, _) => await ImportPptxAsync();
        SlotImportOpenItem.Click += async (_, _) => await ImportOpenPowerPointAsync();
    }

    private void AddScript()
    {
        _models.Library.AddScript();
        // Focusing and selecting the title lets the user type over it straight away.
        TitleBox.Focus();
        TitleBox.SelectAll();
    }

    private async void OnDeleteRowClick(object? sender, RoutedEventArgs e)
    {
        // Takes the row from the clicked menu item's DataContext; any other sender or context does
        // nothing.
        if (((MenuItem?)sender)?.DataContext is Row r)
        {
            await ConfirmDeleteAsync(r.Id);
        }
    }

    /// <summary>A script gets thrown away only after a speaker has asked for it twice: once by
    /// the button or their key, once in a sheet that names what will go.</summary>
    private async System.Threading.Tasks.Task ConfirmDeleteActiveAsync()
    {
        if (_models.Library.ActiveScriptId is { } id)
        {
            await ConfirmDeleteAsync(id);
        }
    }

    private async System.Threading.Tasks.Task ConfirmDeleteAsync(Guid id)
    {
        // The last remaining script is never deleted. This guard covers the key and menu routes as
        // well as the button, which RefreshList disables in the same case.
        if (_models.Library.Scripts.Count <= 1)
        {
            return;
        }
        var script = _models.Library.Scripts.FirstOrDefault(s => s.Id == id);
        if (script is null)
        {
            return;
        }
        var title = string.IsNullOrEmpty(script.Title) ? "Untitled" : script.Title;
        var detail = script.IsDeck
            ? "This removes SolreDex's copy of the notes. The presentation itself isn't touched."
            : "This can't be undone.";
        // ShowAsync returns the index of the chosen button. Only 0, which is "Delete", removes the
        // script; any other result keeps it.
        if (await Dialogs.ShowAsync(this, $"Delete “{title}”?", detail, new[] { "Delete", "Cancel" }) == 0)
        {
            _models.Library.Delete(id);
        }
    }

    // ---- rendering ---------------------------------------------------------

    private void RefreshList()
    {
        Sync(() =>
        {
            var rows = _models.Library.Scripts.Select(s =>
            {
                var when = s.UpdatedAt.ToLocalTime();
                // The subtitle is an abbreviated month, the day and a 24-hour time in the current
                // culture. When the script has slides, " · N slides" is added.
                var stamp = when.ToString("MMM d, HH:mm", System.Globalization.CultureInfo.CurrentCulture);
                if (s.Slides is { Count: > 0 })
                {
                    stamp += $" · {s.Slides.Count} slides";
                }
                return new Row(s.Id, string.IsNullOrEmpty(s.Title) ? "Untitled" : s.Title, stamp, s.IsDeck);
            }).ToList();
            // Replacing ItemsSource drops the selection, so SelectActive puts it back. All of this
            // runs in Sync, so SelectionChanged cannot push a null or stale id.
            ScriptsList.ItemsSource = rows;
            SelectActive();

            DeleteButton.IsEnabled = _models.Library.Scripts.Count > 1;
            // The deck slot is offered only while no deck has been imported yet.
            DeckSlot.IsVisible = !_models.Library.Scripts.Any(s => s.IsDeck);
        });
    }

    private void SelectActive()
    {
        Sync(() =>
        {
            // Relies on ItemsSource being the Row list built by RefreshList. If no row has the
            // active id, the selection becomes null.
            if (ScriptsList.ItemsSource is IEnumerable<Row> rows)
            {
                ScriptsList.SelectedItem = rows.FirstOrDefault(r => r.Id == _models.Library.ActiveScriptId);
            }
        });
    }

    private void RefreshEditor()
    {
        Sync(() =>
        {
            var script = _models.Library.ActiveScript;
            // The text is assigned only when it differs, so a box the user is typing in keeps its
            // caret and does not raise TextChanged without need.
            if (TitleBox.Text != (script?.Title ?? ""))
            {
                TitleBox.Text = script?.Title ?? "";
            }
            if (BodyBox.Text != (script?.Body ?? ""))
            {
                BodyBox.Text = script?.Body ?? "";
            }
            var deck = script?.IsDeck == true;
            // Deck bodies are read-only here. The restore in the body handler covers any edit that
            // still reaches the library.
            BodyBox.IsReadOnly = deck;
            DeckInfoBar.IsVisible = deck;
            if (deck)
            {
                // deck is true only when script is non-null, so the ! holds.
                DeckInfoText.Text =
                    $"From {script!.DeckSource}. Start your slideshow and the prompter follows it, slide by slide. To change the notes, edit the presentation and import it again.";
            }
            UpdateWordCount();
        });
    }

    private void UpdateWordCount()
    {
        // Counts the library's body rather than the box text. After a pinned body is restored, the
        // two are the same.
        var n = WordCounter.Count(_models.Library.ActiveScript?.Body ?? "");
        WordCountText.Text = $"{WordCounter.Formatted(n)} words";
    }

    // ---- importing slides --------------------------------------------------

    private async System.Threading.Tasks.Task ShowImportErrorAsync(Exception ex)
        => await Dialogs.MessageAsync(this, "Import failed", ex.Message);

    /// <summary>The closed route: pick a saved .pptx, read its speaker notes, store them
    /// pinned. No PowerPoint needed at any point.</summary>
    private async System.Threading.Tasks.Task ImportPptxAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose a PowerPoint presentation — SolreDex imports its speaker notes.",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("PowerPoint presentation") { Patterns = new[] { "*.pptx", "*.pptm", "*.ppsx" } },
            },
        });
        // A cancelled picker gives an empty list, and a file without a local path gives null; both
        // end the import quietly.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path is null)
        {
            return;
        }
        try
        {
            var id = _models.Library.ImportPptx(path);
            // ImportPptx returns the new script's id. A null Slides list is treated as empty, so
            // the notes check below still runs.
            var imported = _models.Library.Scripts.First(s => s.Id == id).Slides ?? new List<SlideNote>();
            AppLog.Write("SolreDex IMPORT_PPTX ok slides={0} file={1}", imported.Count, System.IO.Path.GetFileName(path));

            // A deck with no notes on any slide is a legitimate file, but worth saying so.
            if (!imported.Any(s => s.Notes.Length > 0))
            {
                await Dialogs.MessageAsync(this, "No speaker notes",
                    "The deck was imported, but no slide has speaker notes. Add notes in PowerPoint's notes pane and re-import.");
            }
        }
        catch (PptxImportException ex)
        {
            // Import exceptions are shown without logging. Any other exception is logged first and
            // then shown.
            await ShowImportErrorAsync(ex);
        }
        catch (Exception ex)
        {
            AppLog.Exception("import pptx", ex);
            await ShowImportErrorAsync(ex);
        }
    }

    /// <summary>The quick route: take the presentation PowerPoint is showing right now.
    /// Prefers the saved file on disk; falls back to reading the notes live from PowerPoint
    /// when the presentation has unsaved changes.</summary>
    private async System.Threading.Tasks.Task ImportOpenPowerPointAsync()
    {
        var ppt = _models.Platform.PowerPoint;
        // Checks that PowerPoint is running before asking it for the presentation.
        if (!ppt.IsRunning)
        {
            await Dialogs.MessageAsync(this, "Import failed",
                "PowerPoint isn't running. Open your presentation in PowerPoint first.");
            return;
        }
        OpenDeck? deck;
        try
        {
            deck = await ppt.ActivePresentationAsync();
        }
        catch (Exception ex)
        {
            await Dialogs.MessageAsync(this, "Import failed", $"Couldn't read the PowerPoint presentation: {ex.Message}");
            return;
        }
        if (deck is null)
        {
            await Dialogs.MessageAsync(this, "Import failed", "No presentation is open in PowerPoint.");
            return;
        }

        AppLog.Write("SolreDex IMPORT_PPT locate saved={0} file={1}", deck.Saved ? 1 : 0, deck.LocalPath is null ? "-" : System.IO.Path.GetFileName(deck.LocalPath));

        // A saved deck with a path is read from disk. A failure here only reports the error; there
        // is no live fallback on this route.
        if (deck.Saved && deck.LocalPath is not null)
        {
            try
            {
                _models.Library.ImportPptx(deck.LocalPath, source: "PowerPoint");
            }
            catch (Exception ex)
            {
                await Dialogs.MessageAsync(this, "Import failed", $"Couldn't read the PowerPoint presentation: {ex.Message}");
            }
            return;
        }

        try
        {
            var notes = await ppt.ReadNotesAsync();
            // Unlike the file route, which imports and then warns, a live read with no notes on
            // any slide adds nothing.
            if (!notes.Any(s => s.Notes.Length > 0))
            {
                await Dialogs.MessageAsync(this, "Import failed",
                    "That PowerPoint presentation has no speaker notes on any slide.");
                return;
            }
            // The title is the document name without its extension. deckPath may be null for a
            // presentation that was never saved.
            _models.Library.AddDeck(System.IO.Path.GetFileNameWithoutExtension(deck.Name), notes, source: "PowerPoint", deckPath: deck.LocalPath);
            AppLog.Write("SolreDex IMPORT_PPT ok (live) slides={0} doc={1}", notes.Count, deck.Name);
        }
        catch (Exception ex)
        {
            // When the live read fails but a saved file exists, that file is imported instead. If
            // that import also fails, its exception is discarded and the original live error is
            // shown.
            if (deck.LocalPath is not null)
            {
                try
                {
                    _models.Library.ImportPptx(deck.LocalPath, source: "PowerPoint");
                    AppLog.Write("SolreDex IMPORT_PPT live read failed ({0}); used saved file", ex.Message);
                    await Dialogs.MessageAsync(this, "Imported the saved copy",
                        "PowerPoint has unsaved changes, so the notes came from the last saved copy. Save the presentation and import again to include them.");
                    return;
                }
                catch (Exception) { /* fall through to the original error */ }
            }
            await Dialogs.MessageAsync(this, "Import failed", $"Couldn't read the PowerPoint presentation: {ex.Message}");
        }
    }

    /// <summary>
    /// List item for a script; selection is matched by Id, not by record equality.
    /// </summary>
    private sealed record Row(Guid Id, string Title, string Subtitle, bool IsDeck);
}
