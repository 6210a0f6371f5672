/*
 * Turns a text-encoded table into an .xlsx file with the Open XML SDK. VO2OPENXML decodes the
 * sheet and the column widths with String2Array, creates the workbook through the Excel helper,
 * and installs a fixed stylesheet with AddElvyStyles. It then writes each cell with a style chosen
 * by the value's type and a highlight flag. AddElvyStyles must run before any cell is written,
 * because it sets the static nKleurSize, which marks where the red-filled copy of the cell formats
 * starts. Failures come back as exception text; success returns an empty string.
 */
using System.Linq;

namespace Zalvotra
{
    /// <summary>
    /// Holds only static members, so the two fields below are shared by every caller in the
    /// process.
    /// </summary>
    public class Zalvotra
    {
        /// <summary>
        /// Relative file name, so WriteLogging resolves it against the process's current working
        /// directory.
        /// </summary>
        public static string cLogging = "report-zalvotradll.log";
        /// <summary>
        /// Index of the first red-filled cell format; AddElvyStyles resets it to 0 and leaves it at
        /// 6.
        /// </summary>
        public static int nKleurSize = 0;

        /// <summary>
        /// Returns "" on success, or error text. cSheet must decode to an array of rows, each an
        /// array of cells, and each cell an array of [value, flag]. cColwidth must decode to an
        /// array of numbers.
        /// </summary>
        public static string VO2OPENXML(string cName, string cSheet, string cFileName, string cColwidth)
        {
            DocumentFormat.OpenXml.Packaging.SpreadsheetDocument spreadsheet = null;

            try
            {
                int nOffset = 0;
                // Throws, and so returns error text, if cSheet is empty, since String2Array reads
                // the first character unconditionally.
                System.Array sheetRows = Zalvotra.String2Array(cSheet, ref nOffset);
                // String2Array advances the offset through its ref parameter, so it must be
                // rewound before the second buffer is parsed from its start.
                nOffset = 0;
                System.Array columnWidths = Zalvotra.String2Array(cColwidth, ref nOffset);               

                spreadsheet = Excel.CreateWorkbook(cFileName);

                // A null workbook is reported as text and does not throw, so the finally block has
                // nothing to close.
                if (spreadsheet == null) return "CreateWorkbook error: " + cFileName;

                DocumentFormat.OpenXml.Spreadsheet.Worksheet worksheet;

                try
                {
                    // Styles go in before any cell, because the style indexes used below, and
                    // nKleurSize, exist only after this call.
                    Zalvotra.AddElvyStyles(spreadsheet);
                }
                catch (System.Exception Ex)
                {
                    return Ex.ToString() + Ex.StackTrace;
                }

                Excel.AddWorksheet(spreadsheet, cName);

                // Cells are written to the first worksheet part in the package.
                worksheet = spreadsheet.WorkbookPart.WorksheetParts.First().Worksheet;

                for (uint row = 0; row < sheetRows.Length; row++)
                {
                    // Rows and columns are zero-based here; the +1 below gives the one-based cell
                    // coordinates.
                    System.Array rowCells = (System.Array)sheetRows.GetValue(row);

                    for (uint col = 0; col < rowCells.Length; col++)
                    {

                        System.Array cell = (System.Array)rowCells.GetValue(col);
                        // A null value, for example a slot left empty when the buffer ended early,
                        // throws in GetType, and the whole export returns the error text.
                        object cValue = cell.GetValue(0);
                        System.Type type = cValue.GetType();
                        uint nStyleIndex = 0;

                        // The flag must have been decoded as a number, since any other type fails
                        // this cast. A flag of 3 selects the red block. For example, a flagged
                        // date gets style 4 + 6 = 10, which is number format 14 on the red fill.
                        if ((double)cell.GetValue(1) == 3.0)
                        {
                            nStyleIndex = System.Convert.ToUInt32(Zalvotra.nKleurSize);
                        }

                        // Numbers and booleans use style 0 or 6, which applies only the fill.
                        // Dates use 4 or 10 (built-in format 14). Strings use 5 or 11, which carry
                        // the quote prefix. Empty strings are skipped unless flagged, so a
                        // highlighted blank cell still shows its fill. A blank date decodes to ""
                        // and takes that string path.
                        if (type == typeof(double))
                            Excel.SetCellValue(spreadsheet, worksheet, col + 1, row + 1, (double)cValue, nStyleIndex);
                        else if (type == typeof(System.DateTime))
                            Excel.SetCellValue(spreadsheet, worksheet, col + 1, row + 1, (System.DateTime)cValue, 4 + nStyleIndex);
                        else if (type == typeof(bool))
                            Excel.SetCellValue(spreadsheet, worksheet, col + 1, row + 1, (bool)cValue, nStyleIndex);
                        else if (cValue.ToString() != string.Empty || nStyleIndex > 0)
                            Excel.SetCellValue(spreadsheet, worksheet, col + 1, row + 1, cValue.ToString(), nStyleIndex + 5, true);
                    } //col                                       
                } //row

                // Convert.ToInt32 rounds half to even, so a width of 12.5 becomes 12 and 13.5
                // becomes 14.
                for (int col = 0; col < columnWidths.Length; col++)
                    Excel.SetColumnWidth(worksheet, col + 1, System.Convert.ToInt32((double)columnWidths.GetValue(col)));

                // Save writes the sheet XML before Close persists and releases the package; ""
                // then signals success.
                worksheet.Save();
                spreadsheet.Close();                                

                return "";
            }
            catch (System.Exception Ex)
            {
                return Ex.ToString() + Ex.StackTrace;
            }
            finally
            {
                // Closes the workbook on every error exit, so the file is not left locked; after
                // the Close above it does nothing. Closing saves the parts again, and when that
                // save is what failed, the first error is the one returned.
                try
                {
                    if (spreadsheet != null) spreadsheet.Close();
                }
                catch (System.Exception)
                {
                }
            }

        } //VO2OPENXML

        /// <summary>
        /// Needs a workbook that already has a styles part with a Stylesheet; otherwise the next
        /// line throws. It fills numbering formats, fonts, fills, borders, cell style formats and
        /// cell formats. Every entry uses the single font and border at index 0.
        /// </summary>
        public static bool AddElvyStyles(DocumentFormat.OpenXml.Packaging.SpreadsheetDocument spreadsheet)
        {

            DocumentFormat.OpenXml.Spreadsheet.Stylesheet styleSheet = spreadsheet.WorkbookPart.WorkbookStylesPart.Stylesheet;

            // The insert positions 0 to 5 keep the collections in the sequence SpreadsheetML
            // requires inside a stylesheet.
            styleSheet.InsertAt<DocumentFormat.OpenXml.Spreadsheet.NumberingFormats>(new DocumentFormat.OpenXml.Spreadsheet.NumberingFormats(), 0);
            // Id 164 is the first one free for custom formats, since lower ids are built in. The
            // format shows two decimals followed by the currency symbol of the current UI culture,
            // so the output depends on the machine's settings.
            styleSheet.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.NumberingFormats>().InsertAt<DocumentFormat.OpenXml.Spreadsheet.NumberingFormat>(
                new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat
                {
                    NumberFormatId = 164U,
                    FormatCode = "#,##0.00\\ \"" + System.Globalization.CultureInfo.CurrentUICulture.NumberFormat.CurrencySymbol + "\""
                }
                , 0);

            styleSheet.InsertAt<DocumentFormat.OpenXml.Spreadsheet.Fonts>(new DocumentFormat.OpenXml.Spreadsheet.Fonts(), 1);
            styleSheet.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.Fonts>().InsertAt<DocumentFormat.OpenXml.Spreadsheet.Font>(
                new DocumentFormat.OpenXml.Spreadsheet.Font
                {
                    FontSize = new DocumentFormat.OpenXml.Spreadsheet.FontSize()
                    {
                        Val = 11
                    },

                    FontName = new DocumentFormat.OpenXml.Spreadsheet.FontName()
                    {
                        Val = "Calibri"
                    }
                },
                0);

            // Excel expects fill 0 to be None and fill 1 to be Gray125. The solid red fill added
            // here is therefore index 2, which is what the highlight block references.
            styleSheet.InsertAt<DocumentFormat.OpenXml.Spreadsheet.Fills>(new DocumentFormat.OpenXml.Spreadsheet.Fills(), 2);
            styleSheet.Fills.InsertAt<DocumentFormat.OpenXml.Spreadsheet.Fill>(new DocumentFormat.OpenXml.Spreadsheet.Fill
            {
                PatternFill = new DocumentFormat.OpenXml.Spreadsheet.PatternFill()
                {
                    PatternType = new DocumentFormat.OpenXml.EnumValue<DocumentFormat.OpenXml.Spreadsheet.PatternValues>()
                    {
                        Value = DocumentFormat.OpenXml.Spreadsheet.PatternValues.None
                    }
                }
            }, 0);

            styleSheet.Fills.InsertAt<DocumentFormat.OpenXml.Spreadsheet.Fill>(new DocumentFormat.OpenXml.Spreadsheet.Fill
            {
                PatternFill = new DocumentFormat.OpenXml.Spreadsheet.PatternFill()
                {
                    PatternType = new DocumentFormat.OpenXml.EnumValue<DocumentFormat.OpenXml.Spreadsheet.PatternValues>()
                    {
                        Value = DocumentFormat.OpenXml.Spreadsheet.PatternValues.Gray125
                    }
                }
            }, 1);

            styleSheet.Fills.InsertAt<DocumentFormat.OpenXml.Spreadsheet.Fill>(new DocumentFormat.OpenXml.Spreadsheet.Fill
            {
                PatternFill = new DocumentFormat.OpenXml.Spreadsheet.PatternFill(
                        new DocumentFormat.OpenXml.Spreadsheet.ForegroundColor { Rgb = new DocumentFormat.OpenXml.HexBinaryValue() { Value = "FFFF0000" } })
                            {
                                PatternType = new DocumentFormat.OpenXml.EnumValue<DocumentFormat.OpenXml.Spreadsheet.PatternValues>()
                                {
                                    Value = DocumentFormat.OpenXml.Spreadsheet.PatternValues.Solid
                                }
                            }
            }, 2);

            styleSheet.InsertAt<DocumentFormat.OpenXml.Spreadsheet.Borders>(new DocumentFormat.OpenXml.Spreadsheet.Borders(), 3);
            styleSheet.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.Borders>().InsertAt<DocumentFormat.OpenXml.Spreadsheet.Border>(
                new DocumentFormat.OpenXml.Spreadsheet.Border
                {
                    LeftBorder = new DocumentFormat.OpenXml.Spreadsheet.LeftBorder(),
                    RightBorder = new DocumentFormat.OpenXml.Spreadsheet.RightBorder(),
                    TopBorder = new DocumentFormat.OpenXml.Spreadsheet.TopBorder(),
                    BottomBorder = new DocumentFormat.OpenXml.Spreadsheet.BottomBorder(),
                    DiagonalBorder = new DocumentFormat.OpenXml.Spreadsheet.DiagonalBorder()
                }
                , 0);

            // A single base style. Every cell format below points to it through FormatId 0.
            styleSheet.InsertAt<DocumentFormat.OpenXml.Spreadsheet.CellStyleFormats>(new DocumentFormat.OpenXml.Spreadsheet.CellStyleFormats(), 4);
            styleSheet.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.CellStyleFormats>().InsertAt<DocumentFormat.OpenXml.Spreadsheet.CellFormat>(
                new DocumentFormat.OpenXml.Spreadsheet.CellFormat
                {
                    NumberFormatId = 0U,
                    FontId = 0U,
                    FillId = 0U,
                    BorderId = 0U,
                }
                , 0);

            styleSheet.InsertAt<DocumentFormat.OpenXml.Spreadsheet.CellFormats>(new DocumentFormat.OpenXml.Spreadsheet.CellFormats(), 5);

            // Reset so the first pass writes at indexes 0 to 5 of the empty list.
            Zalvotra.nKleurSize = 0;

            // Runs twice, with nKleur 0 (no fill) and then 2 (red). Each pass writes the same six
            // formats, so the red one at any index is the plain one plus 6.
            for (uint nKleur = 0; nKleur < 2 * 2; nKleur = nKleur + 2)
            {
                // Offset 0: general format, used for numbers and booleans.
                styleSheet.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.CellFormats>().InsertAt<DocumentFormat.OpenXml.Spreadsheet.CellFormat>(
                        new DocumentFormat.OpenXml.Spreadsheet.CellFormat
                        {
                            FormatId = 0U,
                            FillId = nKleur,
                            NumberFormatId = 0U,
                            ApplyFill = true

                        }, Zalvotra.nKleurSize);

                // Offsets 1 to 4 apply built-in number formats 22, custom 164, 10 and 14.
                // VO2OPENXML uses only offset 4, for dates.
                styleSheet.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.CellFormats>().InsertAt<DocumentFormat.OpenXml.Spreadsheet.CellFormat>(
                        new DocumentFormat.OpenXml.Spreadsheet.CellFormat
                        {
                            ApplyNumberFormat = true,
                            FormatId = 0U,
                            NumberFormatId = 22U,
                            FontId = 0U,
                            FillId = nKleur,
                            BorderId = 0U,
                            ApplyFill = true

                        },
                        1 + Zalvotra.nKleurSize);

                styleSheet.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.CellFormats>().InsertAt<DocumentFormat.OpenXml.Spreadsheet.CellFormat>(
                        new DocumentFormat.OpenXml.Spreadsheet.CellFormat
                        {
                            ApplyNumberFormat = true,
                            FormatId = 0U,
                            NumberFormatId = 164U,
                            FontId = 0U,
                            FillId = nKleur,
                            BorderId = 0U,
                            ApplyFill = true

                        },
                        2 + Zalvotra.nKleurSize);

                styleSheet.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.CellFormats>().InsertAt<DocumentFormat.OpenXml.Spreadsheet.CellFormat>(
                        new DocumentFormat.OpenXml.Spreadsheet.CellFormat
                        {
                            ApplyNumberFormat = true,
                            FormatId = 0U,
                            NumberFormatId = 10U,
                            FontId = 0U,
                            FillId = nKleur,
                            BorderId = 0U,
                            ApplyFill = true

                        },
                        3 + Zalvotra.nKleurSize);

                styleSheet.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.CellFormats>().InsertAt<DocumentFormat.OpenXml.Spreadsheet.CellFormat>(
                        new DocumentFormat.OpenXml.Spreadsheet.CellFormat
                        {
                            ApplyNumberFormat = true,
                            FormatId = 0U,
                            NumberFormatId = 14U,
                            FontId = 0U,
                            FillId = nKleur,
                            BorderId = 0U,
                            ApplyFill = true

                        },
                        4 + Zalvotra.nKleurSize);

                // Offset 5: the quote prefix makes Excel keep the text as typed instead of
                // reinterpreting it, for strings that look like numbers.
                styleSheet.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.CellFormats>().InsertAt<DocumentFormat.OpenXml.Spreadsheet.CellFormat>(
                        new DocumentFormat.OpenXml.Spreadsheet.CellFormat
                        {
                            FormatId = 0U,
                            NumberFormatId = 0U,
                            BorderId = 0U,
                            FillId = nKleur,
                            FontId = 0U,
                            QuotePrefix = true,
                            ApplyFill = true
                        }
                        , 5 + Zalvotra.nKleurSize);

                // Setting 6 after the first pass makes the second pass append at 6 to 11. It also
                // leaves the value VO2OPENXML adds for flagged cells.
                Zalvotra.nKleurSize = 6;
            } //nKleur

            styleSheet.Save();
            return true;

        } //AddElvyStyles
               

        /// <summary>
        /// Writes nothing unless lWriteDebugLogging is true. Otherwise it appends one tab-separated
        /// line: short date, long time and message, both formatted by the current culture.
        /// </summary>
        public static void WriteLogging(string logMessage, bool lWriteDebugLogging)
        {
            string newLogMessage = System.DateTime.Now.ToShortDateString() + "\t" + System.DateTime.Now.ToLongTimeString() + "\t" + logMessage;

            if (lWriteDebugLogging)
            {
                // AppendText creates the file if it is missing, and the using block closes it
                // after every line.
                using (System.IO.StreamWriter writer = System.IO.File.AppendText(Zalvotra.cLogging))
                {
                    writer.WriteLine(newLogMessage);
                }
            }
        } //WriteLogging

        /// <summary>
        /// Decodes a buffer of the form "A" + 4 hex digits (element count), followed by elements
        /// each made of a type letter, 4 hex digits of payload length, and the payload. Nested
        /// arrays recurse. For example, "A0002N00031.5L0001T" gives [1.5, true] and leaves nOffset
        /// at 19.
        /// </summary>
        public static System.Array String2Array(string cBuffer, ref int nOffset)
        {
            System.Array result;
            int nOut = 0;
            int nRows = 0;
            int nLength = 0;

            // If the buffer has no array marker, the result is an empty array and nOffset is
            // unchanged. An empty buffer throws here instead.
            if (cBuffer.Substring(nOffset, 1) == "A")
            {
                nRows = int.Parse(cBuffer.Substring(nOffset + 1, 4), System.Globalization.NumberStyles.HexNumber);
                result = new object[nRows];
                nOffset = nOffset + 5;

                // Stops at the declared count or at the end of the buffer; if the buffer ends
                // early, the remaining slots stay null.
                while (nOffset < cBuffer.Length && nOut < nRows)
                {
                    string type = cBuffer.Substring(nOffset, 1);
                    nLength = int.Parse(cBuffer.Substring(nOffset + 1, 4), System.Globalization.NumberStyles.HexNumber);

                    switch (type)
                    {
                        case "N":
                            // Invariant culture, so the payload must use a period as its decimal
                            // separator whatever the machine's locale.
                            result.SetValue(System.Convert.ToDouble(cBuffer.Substring(nOffset + 5, nLength), System.Globalization.CultureInfo.InvariantCulture), nOut);
                            nOffset = nOffset + (nLength + 5);
                            nOut++;
                            break;
                        case "L":
                            result.SetValue(cBuffer.Substring(nOffset + 5, nLength) == "T", nOut);
                            nOffset = nOffset + (nLength + 5);
                            nOut++;
                            break;
                        case "D":
                            // A date of eight spaces means no date and is stored as an empty
                            // string, which VO2OPENXML then treats as text.
                            if (cBuffer.Substring(nOffset + 5, nLength) == "        ")
                            {
                                result.SetValue("", nOut);
                            }
                            else
                            {
                                result.SetValue(System.DateTime.ParseExact(cBuffer.Substring(nOffset + 5, nLength), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None), nOut);
                            }
                            nOffset = nOffset + (nLength + 5);
                            nOut++;
                            break;
                        case "A":
                            // For a nested array, the four hex digits are its element count, not a
                            // length. The recursive call reads its own header and moves nOffset
                            // past all its elements.
                            result.SetValue(String2Array(cBuffer, ref nOffset), nOut);
                            nOut++;
                            break;
                        default:
                            // Any other type letter keeps the payload as a plain string.
                            result.SetValue(cBuffer.Substring(nOffset + 5, nLength), nOut);
                            nOffset = nOffset + (nLength + 5);
                            nOut++;
                            break;
                    } //switch
                } //while
            }
            else
                result = new System.Array[] { };

            return result;
        } //String2Array        
    } //class Zalvotra
} //namespace Zalvotra
