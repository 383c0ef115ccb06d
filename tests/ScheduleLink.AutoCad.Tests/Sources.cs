using System.IO.Compression;
using System.Security;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using ScheduleLink.Ui.Diagnostics;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ScheduleLink.AutoCad.Tests;

/// <summary>
/// A test's own folder (the add-in's settings and logs go there too), a drawing saved in it, and
/// small .xlsx and .docx sources written as zip + XML, every cell of a workbook with thin borders.
/// </summary>
internal sealed class Sources : IDisposable
{
    private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    public Sources(bool readOnly = false)
    {
        Folder = Path.Combine(Path.GetTempPath(), "acad-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        AppPaths.Root = Path.Combine(Folder, "appdata");
        Drawing = AcadApp.DocumentManager.Add(Path.Combine(Folder, "sheet.dwg"), readOnly);
    }

    public string Folder { get; }
    public Document Drawing { get; }

    /// <summary>One sheet; a cell is a number when it parses, otherwise an inline string.</summary>
    public string Workbook(string name, string sheet, params string[][] rows)
    {
        var data = new StringBuilder();
        for (var r = 0; r < rows.Length; r++)
        {
            data.Append($"<row r=\"{r + 1}\">");
            for (var c = 0; c < rows[r].Length; c++)
            {
                var cell = $"{(char)('A' + c)}{r + 1}";
                var value = rows[r][c];
                data.Append(double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)
                    ? $"<c r=\"{cell}\" s=\"1\"><v>{value}</v></c>"
                    : $"<c r=\"{cell}\" s=\"1\" t=\"inlineStr\"><is><t>{SecurityElement.Escape(value)}</t></is></c>");
            }
            data.Append("</row>");
        }
        const string thin = "<left style=\"thin\"/><right style=\"thin\"/><top style=\"thin\"/><bottom style=\"thin\"/>";
        return Package(name, ("xl/workbook.xml", "spreadsheetml.sheet.main+xml"),
            ("xl/workbook.xml", $"<workbook xmlns=\"{Main}\" xmlns:r=\"{Rel}\"><sheets><sheet name=\"{sheet}\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>"),
            ("xl/_rels/workbook.xml.rels", Rels(("rId1", "worksheet", "worksheets/sheet1.xml"), ("rId2", "styles", "styles.xml"))),
            ("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{Main}\"><sheetData>{data}</sheetData></worksheet>"),
            ("xl/styles.xml", $"<styleSheet xmlns=\"{Main}\"><fonts><font><sz val=\"10\"/><name val=\"Arial\"/></font></fonts>"
                + $"<borders><border/><border>{thin}</border></borders><cellXfs><xf/><xf borderId=\"1\"/></cellXfs></styleSheet>"));
    }

    /// <summary>A document of plain paragraphs.</summary>
    public string Document(string name, params string[] paragraphs) =>
        Package(name, ("word/document.xml", "wordprocessingml.document.main+xml"),
            ("word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
                + string.Concat(paragraphs.Select(p => $"<w:p><w:r><w:t xml:space=\"preserve\">{SecurityElement.Escape(p)}</w:t></w:r></w:p>"))
                + "</w:body></w:document>"));

    public void Dispose()
    {
        Drawing.CloseAndDiscard();
        AppPaths.Root = null!;
        try { Directory.Delete(Folder, true); }
        catch (IOException) { }
    }

    private string Package(string name, (string Part, string Type) main, params (string Part, string Xml)[] parts)
    {
        var path = Path.Combine(Folder, name);
        File.Delete(path);
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            var all = parts.Concat(new[]
            {
                ("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + $"<Override PartName=\"/{main.Part}\" ContentType=\"application/vnd.openxmlformats-officedocument.{main.Type}\"/></Types>"),
                ("_rels/.rels", Rels(("rId1", "officeDocument", main.Part))),
            });
            foreach (var (part, xml) in all)
                using (var writer = new StreamWriter(zip.CreateEntry(part).Open(), new UTF8Encoding(false)))
                    writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
        }
        return path;
    }

    private static string Rels(params (string Id, string Type, string Target)[] rels) =>
        "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
        + string.Concat(rels.Select(r => $"<Relationship Id=\"{r.Id}\" Type=\"{Rel}/{r.Type}\" Target=\"{r.Target}\"/>"))
        + "</Relationships>";
}
