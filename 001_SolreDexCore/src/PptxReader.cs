/*
 * Reads a .pptx as a zip and follows its parts in order. presentation.xml lists slide ids in show
 * order, and its relationships file maps each id to a slide part; each slide's own relationships
 * then lead to its notes part. Load parses one zip entry, Relations turns a part's .rels file into
 * id-to-path pairs, and Resolve makes the relative targets into package paths. Placeholder and
 * Text choose the title and notes-body shapes and flatten their paragraphs to plain text. Every
 * parse or I/O failure reaches the caller as PptxImportException.
 */
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace SolreDex.Core;

/// <summary>
/// Reads a presentation's speaker notes straight from the .pptx package (Open XML, a zip of
/// XML parts): one <see cref="SlideNote"/> per slide in show order, with the slide's title
/// and its notes text. No PowerPoint needed.
/// </summary>
public static class PptxReader
{
    /// <summary>
    /// These are the PresentationML, DrawingML, relationship-attribute and package-relationship
    /// namespaces. LINQ to XML matches names by namespace and local name, so whatever prefixes a
    /// file uses for them makes no difference.
    /// </summary>
    static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <exception cref="PptxImportException">Anything that isn't a readable presentation.</exception>
    public static IReadOnlyList<SlideNote> Read(string path)
    {
        // Only the file name, not the full path, goes into the messages shown to the user.
        var name = Path.GetFileName(path);
        try
        {
            // ZipFile.OpenRead throws InvalidDataException for a file that is not a zip. The catch
            // at the end turns that into the friendlier import error.
            using var zip = ZipFile.OpenRead(path);
            // A zip without presentation.xml is a readable archive but not a presentation. It gets
            // its own message, and the first catch rethrows it unchanged instead of replacing the
            // wording.
            var presentation = Load(zip, "ppt/presentation.xml")
                ?? throw new PptxImportException($"“{name}” isn't a PowerPoint presentation.");
            var rels = Relations(zip, "ppt/presentation.xml");
            var slides = new List<SlideNote>();
            // sldId elements appear in presentation order, so the result follows show order rather
            // than the order or numbering of slide files in the zip.
            foreach (var id in presentation.Descendants(P + "sldId"))
            {
                // A slide id with no r:id, or with one the relationships don't list, is skipped
                // rather than failing the import. A slide part missing from the zip is skipped the
                // same way on the next two lines.
                if (id.Attribute(R + "id")?.Value is not { } rid || !rels.TryGetValue(rid, out var slidePath)) continue;
                var slide = Load(zip, slidePath);
                if (slide is null) continue;
                // The first shape whose placeholder type is title or ctrTitle supplies the title.
                // A slide with neither gets an empty title.
                var title = slide.Descendants(P + "sp").FirstOrDefault(sp => Placeholder(sp) is "title" or "ctrTitle");
                string notes = "";
                // The notes part is found by a target path that contains notesSlide, because the
                // relationship type attribute is never read. The first match wins, and a slide
                // without one keeps empty notes.
                var notesPath = Relations(zip, slidePath).Values.FirstOrDefault(t => t.Contains("notesSlide", StringComparison.Ordinal));
                if (notesPath is not null && Load(zip, notesPath) is { } notesSlide)
                {
                    // All body placeholders on the notes page are joined one per line, and outer
                    // whitespace is trimmed. Ordinary shapes and other placeholder types, such as
                    // the slide image or the page number, are left out.
                    notes = string.Join("\n", notesSlide.Descendants(P + "sp")
                        .Where(sp => Placeholder(sp) == "body")
                        .Select(Text)).Trim();
                }
                // Numbers count only slides actually added, so a skipped slide leaves no gap: if
                // the second id is skipped, the third slide is numbered 2. A multi-line title is
                // flattened to a single line with spaces.
                slides.Add(new SlideNote(slides.Count + 1, title is null ? "" : Text(title).Replace('\n', ' ').Trim(), notes));
            }
            return slides;
        }
        catch (PptxImportException) { throw; }
        catch (Exception ex) when (ex is InvalidDataException or XmlException or IOException or UnauthorizedAccessException)
        {
            // Only zip, XML, I/O and access errors are translated. Any other exception type passes
            // through as it is.
            throw new PptxImportException($"“{name}” couldn't be read as a PowerPoint presentation. Save it as .pptx in PowerPoint and try again.");
        }
    }

    /// <summary>The placeholder type of a shape; a bare placeholder is a body.</summary>
    static string? Placeholder(XElement sp)
    {
        // The path is nvSpPr/nvPr/ph. A shape without ph is not a placeholder and gets null, which
        // matches neither title nor body.
        var ph = sp.Element(P + "nvSpPr")?.Element(P + "nvPr")?.Element(P + "ph");
        // A ph with no type attribute counts as a body, so <p:ph idx="1"/> gives "body".
        return ph is null ? null : ph.Attribute("type")?.Value ?? "body";
    }

    /// <summary>A shape's text, one line a paragraph.</summary>
    static string Text(XElement sp) => string.Join("\n", sp.Descendants(A + "p")
        .Select(p => string.Concat(p.Descendants().Where(e => e.Name == A + "t" || e.Name == A + "br")
            .Select(e => e.Name == A + "br" ? "\n" : e.Value))));

    /// <summary>
    /// Returns null only when the entry is missing. An entry that exists but holds malformed XML
    /// throws XmlException, which Read turns into its import error.
    /// </summary>
    static XElement? Load(ZipArchive zip, string part)
    {
        var entry = zip.GetEntry(part);
        if (entry is null) return null;
        using var stream = entry.Open();
        return XDocument.Load(stream).Root;
    }

    /// <summary>Relationship id → package path of the target, for one part.</summary>
    static Dictionary<string, string> Relations(ZipArchive zip, string part)
    {
        // Splits the part into folder and file name. For ppt/slides/slide3.xml the relationships
        // file is ppt/slides/_rels/slide3.xml.rels, and targets resolve against ppt/slides.
        var dir = part.Contains('/') ? part[..part.LastIndexOf('/')] : "";
        var file = part[(part.LastIndexOf('/') + 1)..];
        var map = new Dictionary<string, string>();
        // A part with no .rels file yields an empty map rather than an error.
        if (Load(zip, $"{dir}/_rels/{file}.rels") is not { } rels) return map;
        foreach (var r in rels.Elements(Rel + "Relationship"))
        {
            if (r.Attribute("Id")?.Value is not { } id || r.Attribute("Target")?.Value is not { } target) continue;
            // If an Id appears twice, the later Relationship's target overwrites the earlier one.
            map[id] = Resolve(dir, target);
        }
        return map;
    }

    static string Resolve(string dir, string target)
    {
        // A leading slash means the package root, so /ppt/slides/slide1.xml becomes
        // ppt/slides/slide1.xml with dir ignored.
        if (target.StartsWith('/')) return target.TrimStart('/');
        var parts = dir.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        foreach (var piece in target.Split('/'))
        {
            // With dir ppt/slides and the target ../notesSlides/notesSlide1.xml, ".." pops
            // "slides" and the result is ppt/notesSlides/notesSlide1.xml. A ".." at the root is
            // ignored, and "." segments are dropped.
            if (piece == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else if (piece != ".") parts.Add(piece);
        }
        return string.Join('/', parts);
    }
}
