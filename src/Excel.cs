using System.Linq;

namespace Zalvotra
{
    /// <summary>
    /// The Open XML workbook helpers that Zalvotra.VO2OPENXML calls to build its one-sheet workbook.
    /// </summary>
    public class Excel
    {
        /// <summary>
        /// Creates the .xlsx file with an empty sheet list, an empty stylesheet for AddElvyStyles
        /// and a shared string table, but no worksheet. Returns null when the file cannot be
        /// created.
        /// </summary>
        public static DocumentFormat.OpenXml.Packaging.SpreadsheetDocument CreateWorkbook(string cFileName)
        {
            DocumentFormat.OpenXml.Packaging.SpreadsheetDocument spreadsheet;

            try
            {
                spreadsheet = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Create(cFileName, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);
            }
            catch (System.Exception)
            {
                return null;
            }

            DocumentFormat.OpenXml.Packaging.WorkbookPart workbookPart = spreadsheet.AddWorkbookPart();
            workbookPart.Workbook = new DocumentFormat.OpenXml.Spreadsheet.Workbook(new DocumentFormat.OpenXml.Spreadsheet.Sheets());
            workbookPart.AddNewPart<DocumentFormat.OpenXml.Packaging.WorkbookStylesPart>().Stylesheet = new DocumentFormat.OpenXml.Spreadsheet.Stylesheet();
            workbookPart.AddNewPart<DocumentFormat.OpenXml.Packaging.SharedStringTablePart>().SharedStringTable = new DocumentFormat.OpenXml.Spreadsheet.SharedStringTable();

            return spreadsheet;
        } //CreateWorkbook

        public static void AddWorksheet(DocumentFormat.OpenXml.Packaging.SpreadsheetDocument spreadsheet, string cName)
        {
            DocumentFormat.OpenXml.Packaging.WorksheetPart worksheetPart = spreadsheet.WorkbookPart.AddNewPart<DocumentFormat.OpenXml.Packaging.WorksheetPart>();
            worksheetPart.Worksheet = new DocumentFormat.OpenXml.Spreadsheet.Worksheet(new DocumentFormat.OpenXml.Spreadsheet.SheetData());

            DocumentFormat.OpenXml.Spreadsheet.Sheets sheets = spreadsheet.WorkbookPart.Workbook.Sheets;
            sheets.AppendChild(new DocumentFormat.OpenXml.Spreadsheet.Sheet
            {
                Id = spreadsheet.WorkbookPart.GetIdOfPart(worksheetPart),
                SheetId = (uint)sheets.Count() + 1,
                Name = cName
            });
        } //AddWorksheet

        public static void SetCellValue(DocumentFormat.OpenXml.Packaging.SpreadsheetDocument spreadsheet, DocumentFormat.OpenXml.Spreadsheet.Worksheet worksheet, uint column, uint row, double value, uint styleIndex)
        {
            Excel.AddCell(worksheet, column, row, styleIndex).CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        } //SetCellValue

        /// <summary>
        /// Writes the date as its OLE Automation serial number; the date styles show it as a date.
        /// </summary>
        public static void SetCellValue(DocumentFormat.OpenXml.Packaging.SpreadsheetDocument spreadsheet, DocumentFormat.OpenXml.Spreadsheet.Worksheet worksheet, uint column, uint row, System.DateTime value, uint styleIndex)
        {
            Excel.SetCellValue(spreadsheet, worksheet, column, row, value.ToOADate(), styleIndex);
        } //SetCellValue

        public static void SetCellValue(DocumentFormat.OpenXml.Packaging.SpreadsheetDocument spreadsheet, DocumentFormat.OpenXml.Spreadsheet.Worksheet worksheet, uint column, uint row, bool value, uint styleIndex)
        {
            DocumentFormat.OpenXml.Spreadsheet.Cell cell = Excel.AddCell(worksheet, column, row, styleIndex);
            cell.DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.Boolean;
            cell.CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(value ? "1" : "0");
        } //SetCellValue

        /// <summary>
        /// Writes the text as a shared string, reusing the item of an equal string, or inline when
        /// lSharedString is false.
        /// </summary>
        public static void SetCellValue(DocumentFormat.OpenXml.Packaging.SpreadsheetDocument spreadsheet, DocumentFormat.OpenXml.Spreadsheet.Worksheet worksheet, uint column, uint row, string value, uint styleIndex, bool lSharedString)
        {
            DocumentFormat.OpenXml.Spreadsheet.Cell cell = Excel.AddCell(worksheet, column, row, styleIndex);
            DocumentFormat.OpenXml.Spreadsheet.Text text = new DocumentFormat.OpenXml.Spreadsheet.Text(value) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve };

            if (!lSharedString)
            {
                cell.DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.InlineString;
                cell.InlineString = new DocumentFormat.OpenXml.Spreadsheet.InlineString(text);
                return;
            }

            DocumentFormat.OpenXml.Spreadsheet.SharedStringTable sharedStringTable = spreadsheet.WorkbookPart.SharedStringTablePart.SharedStringTable;
            System.Collections.Generic.List<string> items = sharedStringTable.Elements<DocumentFormat.OpenXml.Spreadsheet.SharedStringItem>().Select(item => item.InnerText).ToList();
            int nIndex = items.IndexOf(value);

            if (nIndex < 0)
            {
                nIndex = items.Count;
                sharedStringTable.AppendChild(new DocumentFormat.OpenXml.Spreadsheet.SharedStringItem(text));
            }

            cell.DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.SharedString;
            cell.CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(nIndex.ToString(System.Globalization.CultureInfo.InvariantCulture));
        } //SetCellValue

        /// <summary>
        /// Appends a cell such as "AB3" (column and row 1-based) to its row, creating the row when
        /// it is missing. Rows and cells arrive in order, so both go at the end.
        /// </summary>
        private static DocumentFormat.OpenXml.Spreadsheet.Cell AddCell(DocumentFormat.OpenXml.Spreadsheet.Worksheet worksheet, uint column, uint row, uint styleIndex)
        {
            DocumentFormat.OpenXml.Spreadsheet.SheetData sheetData = worksheet.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.SheetData>();
            DocumentFormat.OpenXml.Spreadsheet.Row sheetRow = sheetData.LastChild as DocumentFormat.OpenXml.Spreadsheet.Row;

            if (sheetRow == null || sheetRow.RowIndex.Value != row)
                sheetRow = sheetData.AppendChild(new DocumentFormat.OpenXml.Spreadsheet.Row { RowIndex = row });

            string cColumn = "";
            for (uint nColumn = column; nColumn > 0; nColumn = (nColumn - 1) / 26)
                cColumn = (char)('A' + (nColumn - 1) % 26) + cColumn;

            return sheetRow.AppendChild(new DocumentFormat.OpenXml.Spreadsheet.Cell { CellReference = cColumn + row, StyleIndex = styleIndex });
        } //AddCell

        /// <summary>
        /// Sets a custom width for the 1-based column, in the Columns element that the schema puts
        /// before SheetData.
        /// </summary>
        public static void SetColumnWidth(DocumentFormat.OpenXml.Spreadsheet.Worksheet worksheet, int column, int width)
        {
            DocumentFormat.OpenXml.Spreadsheet.Columns columns = worksheet.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.Columns>();

            if (columns == null)
                columns = worksheet.InsertBefore(new DocumentFormat.OpenXml.Spreadsheet.Columns(), worksheet.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.SheetData>());

            columns.AppendChild(new DocumentFormat.OpenXml.Spreadsheet.Column { Min = (uint)column, Max = (uint)column, Width = width, CustomWidth = true });
        } //SetColumnWidth
    } //class Excel
} //namespace Zalvotra
