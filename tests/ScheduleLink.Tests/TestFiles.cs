/*
 * Writes minimal Office Open XML packages for tests: a one-sheet workbook and a Word document of
 * plain paragraphs. Each is built as XML strings, then zipped by Write together with its content
 * types and relationship parts. Entry reads one part back out of such a zip, so tests can check
 * what the add-in wrote. Callers put the files in a folder from TempFolder.
 */
using System.IO.Compression;
using System.Security;
using System.Text;

namespace ScheduleLink.Tests;

/// <summary>Small .xlsx and .docx packages written as zip + XML, so that no binary ships with the tests.</summary>
public static class TestFiles
{
    /// <summary>
    /// Namespaces used in the generated parts; Rel also prefixes the relationship type names.
    /// </summary>
    private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string Pkg = "http://schemas.openxmlformats.org/package/2006/relationships";
    private const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    public static string TempFolder()
    {
        // A GUID in N format makes every call a new, empty folder under sl-tests in the temp path.
        var folder = Path.Combine(Path.GetTempPath(), "sl-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// One sheet whose cells all carry thin borders, so the layout reads them as a table grid. A cell
    /// is a number when it parses, "=F|V" is formula F with cached value V, anything else an inline string.
    /// <paramref name="merged"/> is a range such as "A1:A3" merged into one cell.
    /// </summary>
    public static string Workbook(string folder, string sheetName, string[][] rows, string name = "book.xlsx", string? merged = null)
    {
        var data = new StringBuilder();
        for (var r = 0; r < rows.Length; r++)
        {
            // Rows are 1-based in the sheet XML, so rows[0] becomes row 1.
            data.Append($"<row r=\"{r + 1}\">");
            for (var c = 0; c < rows[r].Length; c++)
            {
                var value = rows[r][c];
                // The column letter is 'A' + c, so c = 1 in the second row gives B2. s="1" points
                // at the second cell format in styles.xml, the one with borderId 1.
                var at = $"r=\"{(char)('A' + c)}{r + 1}\" s=\"1\"";
                if (value.StartsWith("=", StringComparison.Ordinal))
                {
                    // "=SUM(B2:B3)|1900" splits into the formula SUM(B2:B3) and the cached value
                    // 1900.
                    var formula = value.Substring(1).Split('|');
                    data.Append($"<c {at}><f>{SecurityElement.Escape(formula[0])}</f><v>{formula[1]}</v></c>");
                }
                else
                {
                    // Invariant parsing makes 900 or 1.5 a numeric cell on any machine culture,
                    // while D1 or Mark becomes an inline string.
                    data.Append(double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)
                        ? $"<c {at}><v>{value}</v></c>"
                        : $"<c {at} t=\"inlineStr\"><is><t>{SecurityElement.Escape(value)}</t></is></c>");
                }
            }
            data.Append("</row>");
        }
        var path = Path.Combine(folder, name);
        // The package holds content types, the root relationship to the workbook, the workbook
        // naming its one sheet, the workbook's relationships to the sheet and styles, and the
        // styles and sheet XML.
        Write(path, new Dictionary<string, string>
        {
            ["[Content_Types].xml"] = ContentTypes(
                ("/xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"),
                ("/xl/worksheets/sheet1.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"),
                ("/xl/styles.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml")),
            ["_rels/.rels"] = Rels(("rId1", Rel + "/officeDocument", "xl/workbook.xml")),
            ["xl/workbook.xml"] = $"<workbook xmlns=\"{Main}\" xmlns:r=\"{Rel}\"><sheets><sheet name=\"{SecurityElement.Escape(sheetName)}\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
            ["xl/_rels/workbook.xml.rels"] = Rels(("rId1", Rel + "/worksheet", "worksheets/sheet1.xml"), ("rId2", Rel + "/styles", "styles.xml")),
            ["xl/styles.xml"] = $"<styleSheet xmlns=\"{Main}\"><fonts count=\"1\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>"
                + "<fills count=\"1\"><fill><patternFill patternType=\"none\"/></fill></fills>"
                + "<borders count=\"2\"><border/><border><left style=\"thin\"/><right style=\"thin\"/><top style=\"thin\"/><bottom style=\"thin\"/></border></borders>"
                + "<cellXfs count=\"2\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"1\" applyBorder=\"1\"/></cellXfs></styleSheet>",
            ["xl/worksheets/sheet1.xml"] = $"<worksheet xmlns=\"{Main}\"><sheetData>{data}</sheetData>"
                + (merged == null ? string.Empty : $"<mergeCells count=\"1\"><mergeCell ref=\"{merged}\"/></mergeCells>") + "</worksheet>",
        });
        return path;
    }

    /// <summary>A document of plain paragraphs, one a line.</summary>
    public static string Document(string folder, params string[] paragraphs) => Document(folder, "notes.docx", paragraphs);

    public static string Document(string folder, string name, string[] paragraphs)
    {
        // Each paragraph becomes one w:p with one run. xml:space="preserve" keeps leading and
        // trailing spaces in the text.
        var body = string.Concat(paragraphs.Select(p => $"<w:p><w:r><w:t xml:space=\"preserve\">{SecurityElement.Escape(p)}</w:t></w:r></w:p>"));
        var path = Path.Combine(folder, name);
        Write(path, new Dictionary<string, string>
        {
            ["[Content_Types].xml"] = ContentTypes(("/word/document.xml", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml")),
            ["_rels/.rels"] = Rels(("rId1", Rel + "/officeDocument", "word/document.xml")),
            ["word/document.xml"] = $"<w:document xmlns:w=\"{W}\"><w:body>{body}</w:body></w:document>",
        });
        return path;
    }

    public static string Entry(string path, string entry)
    {
        using var zip = ZipFile.OpenRead(path);
        // A part name that is not in the zip makes GetEntry return null and the call throw.
        using var reader = new StreamReader(zip.GetEntry(entry)!.Open());
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The Default entries cover every .rels and .xml part; each override gives one part its own
    /// content type.
    /// </summary>
    private static string ContentTypes(params (string Part, string Type)[] overrides) =>
        "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
        "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
        "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
        string.Concat(overrides.Select(o => $"<Override PartName=\"{o.Part}\" ContentType=\"{o.Type}\"/>")) + "</Types>";

    private static string Rels(params (string Id, string Type, string Target)[] rels) =>
        $"<Relationships xmlns=\"{Pkg}\">" +
        string.Concat(rels.Select(r => $"<Relationship Id=\"{r.Id}\" Type=\"{r.Type}\" Target=\"{r.Target}\"/>")) + "</Relationships>";

    private static void Write(string path, Dictionary<string, string> parts)
    {
        // Deleting first lets a test rewrite the same file, as Book does for a new width.
        // File.Delete does nothing when the file is absent.
        File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var part in parts)
        {
            // UTF8Encoding(false) writes no byte-order mark, so each part starts directly with the
            // XML declaration.
            using var writer = new StreamWriter(zip.CreateEntry(part.Key).Open(), new UTF8Encoding(false));
            writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + part.Value);
        }
    }
}
