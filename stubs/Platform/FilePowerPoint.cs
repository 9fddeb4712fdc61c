// Stand-in for PowerPoint's COM automation, which needs Windows and PowerPoint itself.
// "PowerPoint" runs while SOLREDEX_PPTX is set; the open presentation is the .pptx it names.
// A running slideshow is a file beside it, <deck>.pptx.slide, holding the current slide
// number (no file: no slideshow). A file <deck>.pptx.unsaved marks unsaved changes. The notes
// come from the project's own .pptx reader.
using SolreDex.Core;

namespace SolreDex.App.Platform;

public sealed class FilePowerPoint : IPowerPointAutomation
{
    readonly string? _path;

    public FilePowerPoint(string? path) => _path = string.IsNullOrEmpty(path) ? null : Path.GetFullPath(path);

    public bool IsRunning => _path is not null;

    public async Task<int?> CurrentSlideAsync()
    {
        if (_path is null || !File.Exists(_path + ".slide")) return null;
        var text = await File.ReadAllTextAsync(_path + ".slide");
        return int.TryParse(text.Trim(), out var slide) && slide > 0 ? slide : null;
    }

    public Task<OpenDeck> ActivePresentationAsync() =>
        Task.FromResult(_path is null || !File.Exists(_path)
            ? null!
            : new OpenDeck(Path.GetFileName(_path), _path, !File.Exists(_path + ".unsaved")));

    public Task<IReadOnlyList<SlideNote>> ReadNotesAsync() =>
        Task.Run(() => PptxReader.Read(_path ?? throw new InvalidOperationException("PowerPoint isn't running.")));
}
