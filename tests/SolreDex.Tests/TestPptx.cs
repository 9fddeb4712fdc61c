/*
 * Builds a minimal zip-based deck for the tests. It holds a presentation part with its slide id
 * list and relationships, and for each slide a slide part, that slide's relationship file and a
 * notes slide. Notes go in a body placeholder next to an image placeholder, and each slide also
 * carries an untitled text shape, so the reader must pick the right shape.
 */
using System.IO.Compression;

namespace SolreDex.Tests;

/// <summary>Writes a minimal .pptx (the parts the notes reader walks) for the tests.</summary>
public static class TestPptx
{
    const string Ns = "xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"";
    const string RelNs = "xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"";

    /// <param name="slides">Title and notes of each slide, in show order.</param>
    public static string Write(string path, params (string Title, string Notes)[] slides)
    {
        // ZipArchiveMode.Create refuses an existing file, and tests rewrite the same path when
        // re-importing, so any old file is removed first.
        if (File.Exists(path)) File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Slide files are numbered backwards so only the presentation's list gives the order.
        var ids = string.Concat(slides.Select((_, i) => $"<p:sldId id=\"{256 + i}\" r:id=\"rId{i + 1}\"/>"));
        Put(zip, "ppt/presentation.xml", $"<p:presentation {Ns}><p:sldIdLst>{ids}</p:sldIdLst></p:presentation>");
        Put(zip, "ppt/_rels/presentation.xml.rels", $"<Relationships {RelNs}>" + string.Concat(slides.Select((_, i) =>
            $"<Relationship Id=\"rId{i + 1}\" Target=\"slides/slide{slides.Length - i}.xml\"/>")) + "</Relationships>");
        for (int i = 0; i < slides.Length; i++)
        {
            // Slide i in show order (zero-based) is stored as part number Length - i. With three
            // slides, the first is slide3.xml and the last is slide1.xml.
            int n = slides.Length - i;
            Put(zip, $"ppt/slides/slide{n}.xml", $"<p:sld {Ns}><p:cSld><p:spTree>{Shape("title", slides[i].Title)}{Shape(null, "On the slide")}</p:spTree></p:cSld></p:sld>");
            // Each slide's notes link uses the same reversed number, so the notes stay matched to
            // their slide.
            Put(zip, $"ppt/slides/_rels/slide{n}.xml.rels", $"<Relationships {RelNs}><Relationship Id=\"rId2\" Target=\"../notesSlides/notesSlide{n}.xml\"/></Relationships>");
            Put(zip, $"ppt/notesSlides/notesSlide{n}.xml", $"<p:notes {Ns}><p:cSld><p:spTree>{Shape("sldImg", "")}{Shape("body", slides[i].Notes)}</p:spTree></p:cSld></p:notes>");
        }
        return path;
    }

    /// <summary>
    /// Each line of text becomes its own XML-escaped paragraph, so multi-line notes read back
    /// joined by newlines. An empty string still gives one empty paragraph.
    /// </summary>
    static string Shape(string? placeholder, string text) =>
        "<p:sp><p:nvSpPr><p:nvPr>" + (placeholder is null ? "" : $"<p:ph type=\"{placeholder}\"/>") + "</p:nvPr></p:nvSpPr><p:txBody>" +
        string.Concat(text.Split('\n').Select(line => $"<a:p><a:r><a:t>{System.Security.SecurityElement.Escape(line)}</a:t></a:r></a:p>")) +
        "</p:txBody></p:sp>";

    /// <summary>
    /// Disposing the writer flushes and closes the entry stream before the next entry is created.
    /// </summary>
    static void Put(ZipArchive zip, string name, string xml)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(xml);
    }
}
