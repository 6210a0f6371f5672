/*
 * Exercises the Zalvotra entry points through temporary files and in-memory buffers: String2Array
 * decoding, the AddElvyStyles style layout, WriteLogging filtering, and VO2OPENXML from buffer to
 * saved workbook, including its text error results. Every file name gets a fresh Guid under the
 * temp path, so tests do not collide. The logging and culture tests change process-wide state and
 * restore it in finally blocks, so later tests see the original values.
 */
using System.Linq;

namespace Zalvotra.Tests
{
    public class ZalvotraTests
    {
        [Xunit.Fact]
        public void String2ArrayDecodesEachTagIntoNestedArrays()
        {
            // Each value is a tag letter and four digits. For A the digits are an element count;
            // for N, L, D and C they are a character length. So "A0006" opens six entries, "N0003"
            // reads "1.5", "L0001T" reads true, and the second "D0008" holds eight spaces, which
            // the assertion below expects as "".
            string cBuffer = "A0002A0006N00031.5L0001TL0001FD000820240131D0008        C0002hiA0003N00012";
            int nOffset = 0;

            System.Array result = Zalvotra.String2Array(cBuffer, ref nOffset);

            // The offset is passed by ref and ends just past the last character consumed, which is
            // the whole buffer here.
            Xunit.Assert.Equal(cBuffer.Length, nOffset);
            Xunit.Assert.Equal(new object[] { 1.5, true, false, new System.DateTime(2024, 1, 31), "", "hi" }, (object[])result.GetValue(0));
            // The declared count of 3 is larger than the buffer, so the last two slots stay null.
            Xunit.Assert.Equal(new object[] { 2.0, null, null }, (object[])result.GetValue(1));

            nOffset = 0;
            // A buffer whose top level is a number rather than an array decodes to an empty array.
            Xunit.Assert.Empty(Zalvotra.String2Array("N00011", ref nOffset));
        } //String2ArrayDecodesEachTagIntoNestedArrays

        [Xunit.Fact]
        public void AddElvyStylesLaysPlainAndRedBlocksOfSixFormats()
        {
            string cFileName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.Guid.NewGuid() + ".xlsx");

            using (DocumentFormat.OpenXml.Packaging.SpreadsheetDocument spreadsheet = Excel.CreateWorkbook(cFileName))
            {
                Xunit.Assert.True(Zalvotra.AddElvyStyles(spreadsheet));

                DocumentFormat.OpenXml.Spreadsheet.Stylesheet styleSheet = spreadsheet.WorkbookPart.WorkbookStylesPart.Stylesheet;
                DocumentFormat.OpenXml.Spreadsheet.CellFormat[] formats = styleSheet.CellFormats.Elements<DocumentFormat.OpenXml.Spreadsheet.CellFormat>().ToArray();
                DocumentFormat.OpenXml.Spreadsheet.PatternFill red = styleSheet.Fills.Elements<DocumentFormat.OpenXml.Spreadsheet.Fill>().ElementAt(2).PatternFill;

                // Twelve formats are two blocks of nKleurSize (6). Format 6 opens the second block
                // and points at fill 2, the solid red fill. Format 2 uses 164, the first number
                // format id past the built-in ones.
                Xunit.Assert.Equal(12, formats.Length);
                Xunit.Assert.Equal(6, Zalvotra.nKleurSize);
                Xunit.Assert.Equal(2U, formats[6].FillId.Value);
                Xunit.Assert.Equal(DocumentFormat.OpenXml.Spreadsheet.PatternValues.Solid, red.PatternType.Value);
                Xunit.Assert.Equal("FFFF0000", red.ForegroundColor.Rgb.Value);
                Xunit.Assert.Equal(164U, formats[2].NumberFormatId.Value);
            }
        } //AddElvyStylesLaysPlainAndRedBlocksOfSixFormats

        [Xunit.Fact]
        public void WriteLoggingAppendsOnlyDebugLines()
        {
            // cLogging is static state shared by every caller, so the original path is saved here
            // and put back in finally.
            string cLogging = Zalvotra.cLogging;
            Zalvotra.cLogging = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.Guid.NewGuid() + ".log");

            try
            {
                Zalvotra.WriteLogging("first", true);
                Zalvotra.WriteLogging("hidden", false);
                Zalvotra.WriteLogging("second", true);

                string[] lines = System.IO.File.ReadAllLines(Zalvotra.cLogging);
                // Only the two calls with the flag set reach the file; the "hidden" line is
                // dropped.
                Xunit.Assert.Equal(2, lines.Length);
                Xunit.Assert.EndsWith("\tfirst", lines[0]);
                Xunit.Assert.EndsWith("\tsecond", lines[1]);
            }
            finally
            {
                Zalvotra.cLogging = cLogging;
            }
        } //WriteLoggingAppendsOnlyDebugLines

        [Xunit.Fact]
        public void VO2OPENXMLWritesValidWorkbookWithStylesAndWidths()
        {
            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
            // nl-NL uses a comma as decimal separator, so "1.5" in the result shows numbers are
            // written with the invariant culture.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("nl-NL");
            string cFileName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.Guid.NewGuid() + ".xlsx");
            // Row 1: number, text, date, boolean. Row 2: flagged number, flagged text, blank date, flagged blank date.
            string cSheet = "A0002"
                + "A0004A0002N00031.5N00010A0002C0005HelloN00010A0002D000820240131N00010A0002L0001TN00010"
                + "A0004A0002N00042.25N00013A0002C0003RedN00013A0002D0008        N00010A0002D0008        N00013";

            try
            {
                // An empty string is the success result. The width buffer holds 12 and 20 for
                // columns 1 and 2.
                Xunit.Assert.Equal("", Zalvotra.VO2OPENXML("Blad1", cSheet, cFileName, "A0002N000212N000220"));
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }

            using (DocumentFormat.OpenXml.Packaging.SpreadsheetDocument spreadsheet = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(cFileName, false))
            {
                // An empty validation result means the schema order holds, including Columns
                // placed before SheetData.
                Xunit.Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(spreadsheet));
                Xunit.Assert.Equal("Blad1", spreadsheet.WorkbookPart.Workbook.Sheets.Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>().Single().Name.Value);

                DocumentFormat.OpenXml.Spreadsheet.Worksheet worksheet = spreadsheet.WorkbookPart.WorksheetParts.Single().Worksheet;
                string[] sharedStrings = spreadsheet.WorkbookPart.SharedStringTablePart.SharedStringTable.Elements<DocumentFormat.OpenXml.Spreadsheet.SharedStringItem>().Select(item => item.InnerText).ToArray();
                string[] cells = worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Cell>().Select(cell =>
                    cell.CellReference + " " + cell.StyleIndex + " "
                    + (cell.DataType?.Value == DocumentFormat.OpenXml.Spreadsheet.CellValues.SharedString ? sharedStrings[int.Parse(cell.CellValue.Text)] : cell.CellValue.Text)).ToArray();

                // Each cell pairs a value with a flag, and flag 3 shifts the style by six into the
                // red block: number 0 becomes 6, text 5 becomes 11. 45322 is the OLE Automation
                // serial of 2024-01-31. The blank date with flag 0 writes no C2 cell, while the
                // flagged blank one writes an empty D2.
                Xunit.Assert.Equal(new[] { "A1 0 1.5", "B1 5 Hello", "C1 4 45322", "D1 0 1", "A2 6 2.25", "B2 11 Red", "D2 11 " }, cells);
                Xunit.Assert.Equal(DocumentFormat.OpenXml.Spreadsheet.CellValues.Boolean, worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Cell>().ElementAt(3).DataType.Value);
                Xunit.Assert.Equal(new[] { "1 12", "2 20" }, worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Column>().Select(column => column.Min + " " + column.Width).ToArray());
            }
        } //VO2OPENXMLWritesValidWorkbookWithStylesAndWidths

        [Xunit.Fact]
        public void VO2OPENXMLReturnsErrorsAsText()
        {
            // The Guid directory does not exist, so the workbook cannot be created and the message
            // names the file.
            string cFileName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.Guid.NewGuid().ToString(), "report.xlsx");
            Xunit.Assert.Equal("CreateWorkbook error: " + cFileName, Zalvotra.VO2OPENXML("Sheet1", "A0000", cFileName, "A0000"));

            // A flag that is not a number makes the cast throw; the exception comes back as text.
            cFileName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.Guid.NewGuid() + ".xlsx");
            // The flag is the text "3" from C0001, not a number.
            Xunit.Assert.Contains("InvalidCastException", Zalvotra.VO2OPENXML("Sheet1", "A0001A0001A0002N00011C00013", cFileName, "A0000"));
            // The workbook is closed on the error, so the output file is not left locked.
            System.IO.File.Open(cFileName, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None).Dispose();

            // A character that XML cannot hold fails the save in Close; that error too comes back as text.
            cFileName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.Guid.NewGuid() + ".xlsx");
            // Character U+0001 is not allowed in XML.
            Xunit.Assert.Contains("ArgumentException", Zalvotra.VO2OPENXML("Sheet1", "A0001A0001A0002C0001\u0001N00010", cFileName, "A0000"));
        } //VO2OPENXMLReturnsErrorsAsText
    } //class ZalvotraTests
} //namespace Zalvotra.Tests
