/*
 * Checks that reading refuses files it can't use, with the reason in the message, and that
 * write-back refuses a workbook that is open in Office or changed since it was loaded. The last
 * assertion shows the refused writes left the file as the test last wrote it.
 */
using System.Text;
using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Links;
using ScheduleLink.Core.WriteBack;

namespace ScheduleLink.Tests.Core;

/// <summary>The error paths that reading and writing back rest on.</summary>
public class CoreRefusalTests
{
    /// <summary>
    /// Leading bytes that both test files below start with.
    /// </summary>
    private static readonly byte[] Ole = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
    private readonly string _folder = TestFiles.TempFolder();

    [Fact]
    public void LegacyAndPasswordProtectedWorkbooksAreRefusedWithTheirReason()
    {
        var xls = Path.Combine(_folder, "old.xlsx");
        // The Ole bytes followed by zeros, under an .xlsx name, so the refusal comes from the
        // content, not the extension.
        File.WriteAllBytes(xls, Ole.Concat(new byte[512]).ToArray());
        var encrypted = Path.Combine(_folder, "locked.xlsx");
        // The UTF-16 text EncryptedPackage after the same leading bytes turns the refusal into the
        // password one.
        File.WriteAllBytes(encrypted, Ole.Concat(new byte[64]).Concat(Encoding.Unicode.GetBytes("EncryptedPackage")).ToArray());

        Assert.Contains(WorkbookFormat.XlsMessage, Assert.Throws<WorkbookReadException>(() => new WorkbookReader().ReadSheet(xls)).Message);
        Assert.Contains(WorkbookFormat.PasswordMessage, Assert.Throws<WorkbookReadException>(() => new WorkbookReader().ReadSheet(encrypted)).Message);
    }

    [Fact]
    public void AMissingSheetIsNamed()
    {
        var path = TestFiles.Workbook(_folder, "Doors", [["Mark"]]);

        // The error names the sheet that was asked for.
        var error = Assert.Throws<WorkbookReadException>(() => new WorkbookReader().ReadSheet(path, "Windows"));

        Assert.Contains("Windows", error.Message);
    }

    [Fact]
    public void AWorkbookOpenInExcelOrChangedSinceLoadingIsNotWritten()
    {
        var path = TestFiles.Workbook(_folder, "Doors", [["Mark"], ["D1"]]);
        var loaded = FileFingerprint.Capture(path);
        var writer = new ExcelWriteBack(new SafeFileWriter(new SafeFileWriterOptions { BackupRoot = Path.Combine(_folder, "backups") }));
        var before = File.ReadAllBytes(path);

        // A ~$ file in the workbook's folder is enough for the write to be refused with
        // FileOpenInOffice.
        File.WriteAllText(Path.Combine(_folder, "~$book.xlsx"), "owner");
        var locked = Assert.Throws<WriteBackRefusedException>(() => writer.EditCell(path, loaded, "Doors", CellReference.Parse("A2"), "D2"));
        File.Delete(Path.Combine(_folder, "~$book.xlsx"));
        // With the ~$ file gone, rewriting the workbook makes it differ from the loaded
        // fingerprint, so the second attempt is refused as FileChanged.
        TestFiles.Workbook(_folder, "Doors", [["Mark"], ["D7"]]);
        var changed = Assert.Throws<WriteBackRefusedException>(() => writer.EditCell(path, loaded, "Doors", CellReference.Parse("A2"), "D2"));

        Assert.Equal(WriteBackRefusal.FileOpenInOffice, locked.Reason);
        Assert.Equal(WriteBackRefusal.FileChanged, changed.Reason);
        // A2 still reads D7, the value the test wrote, not D2, so neither refused edit was
        // written.
        Assert.Equal("D7", new WorkbookReader().ReadSheet(path).GetCell(2, 1).DisplayText);
    }
}
