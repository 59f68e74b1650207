/*
 * Helpers for reading and sizing Open XML worksheet columns. They convert between column letters
 * and numbers through two lookup maps, read cell text (resolving shared-string indexes), and check
 * whether a cell falls inside a data-validation range. They also build Column elements whose
 * widths come from SkiaSharp text measurement. AutoFitColumn ties these together: it scans
 * SheetData for the longest text at each column position, then appends one sized Column per
 * position to the worksheet's Columns element.
 */
using System.IO;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using SkiaSharp;

namespace CoreLib.Utils;
public static partial class OpenXmlSpreadsheetExtensions
{
    #region 基础拓展
    /// <summary>
    /// 获取行的单元格遍历器
    /// </summary>
    /// <param name="row"></param>
    /// <returns></returns>
    public static IEnumerable<Cell> GetCellEnumerator(this Row row)
    {
        // currentCount is the zero-based column position the enumerator has reached, so each
        // stored cell is preceded by placeholders for any columns skipped before it.
        var currentCount = 0;
        foreach (Cell cell in row.Descendants<Cell>())
        {
            var columnName = GetColumnName(cell.CellReference!);
            // The map value is treated as 1-based, so subtracting one makes it comparable with
            // currentCount; for example, "C" gives 3 - 1 = 2.
            var currentColumnIndex = columnReferencesIndex[columnName] - 1;
            // For a row that stores only A1 and C1, A1 is yielded and the count becomes 1; at C1
            // this loop yields a new, detached cell "B1" (GetExcelIndex(2)), then C1 follows.
            // Columns after the last stored cell are not filled in.
            while (currentCount < currentColumnIndex)
            {
                var index = GetExcelIndex(currentCount + 1);
                yield return new Cell() { CellReference = $"{index}{row.RowIndex}" };
                currentCount++;
            }

            yield return cell;
            currentCount++;
        }
    }


    /// <summary>
    /// 获取单元格位置
    /// </summary>
    /// <param name="cell"></param>
    /// <returns></returns>
    public static int GetIndex(this Cell cell)
    {
        // Throws ArgumentNullException when the cell has no reference, so the position can't be
        // read without one.
        var cellReference = cell.CellReference?.ToString() ?? throw new ArgumentNullException();
        var columnName = GetColumnName(cellReference);
        return GetIndex(columnName);
    }

    /// <summary>
    /// 获取单元格内容
    /// </summary>
    /// <param name="cell"></param>
    /// <param name="sharedStringTable"></param>
    /// <returns></returns>
    public static string? GetText(this Cell cell, SharedStringTable sharedStringTable)
    {
        // Shared-string cells hold an index into the table rather than the text. For example, a
        // value of "3" returns the InnerText of the table's fourth child element.
        if (cell.DataType != null && cell.DataType == CellValues.SharedString)
        {
            var sharedStringItemIndex = int.Parse(cell.CellValue!.Text);
            return sharedStringTable.ChildElements[sharedStringItemIndex].InnerText;
        }

        // Any other type returns the raw stored value; a cell with no value gives null.
        if (cell.CellValue != null)
        {
            return cell.CellValue.Text;
        }

        return null;
    }

    /// <summary>
    /// 获取单元格内容并尝试返回可选项下标
    /// </summary>
    /// <param name="cell"></param>
    /// <param name="dataValidations"></param>
    /// <param name="sharedStringTable"></param>
    /// <param name="valueIndex"></param>
    /// <param name="text"></param>
    /// <returns></returns>
    public static bool TryGetValueIndexByDataValidationOrText(this Cell cell, IEnumerable<DataValidation> dataValidations,
        SharedStringTable sharedStringTable, out int valueIndex, out string? text)
    {
        var result = false;
        valueIndex = 0;
        text = cell.GetText(sharedStringTable);
        // Only the first validation whose ranges cover the cell is considered; the loop stops
        // there whether or not a value index was found.
        foreach (var dataValidation in dataValidations)
        {
            if (dataValidation.SequenceOfReferences!.HasCellReference(cell.CellReference!))
            {
                // Only an inline quoted list such as "Yes,No" is split into options; any other
                // formula ends the search and the method returns false.
                if (!dataValidation.Formula1!.InnerText.StartsWith('\"'))
                {
                    break;
                }

                // For formula "Yes,No" and cell text "No", the split gives ["Yes","No"] and
                // valueIndex is 1. Text not in the list yields -1 while the method still returns
                // true.
                valueIndex = Array.IndexOf(dataValidation.Formula1.InnerText.Trim('\"').Split(','),
                    cell.GetText(sharedStringTable)!);
                result = true;
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// 手动创建数据
    /// </summary>
    /// <param name="min"></param>
    /// <param name="max"></param>
    /// <param name="width"></param>
    /// <returns></returns>
    public static Column CreateColumnData(uint min, uint max, double? width)
    {
        // A null width leaves Width unset, while CustomWidth and BestFit are set either way.
        return new Column { Min = min, Max = max, Width = width.HasValue ? (DoubleValue)width.Value : null, CustomWidth = true, BestFit = true };
    }

    /// <summary>
    /// 自动计算列宽
    /// </summary>
    /// <param name="min"></param>
    /// <param name="max"></param>
    /// <param name="headerText"></param>
    /// <returns></returns>
    public static Column CreateColumnData(uint min, uint max, string headerText)
    {
        using var paint = new SKPaint();
        // Calibri is loaded only when that file exists in the system fonts folder; otherwise the
        // paint keeps its default typeface, so widths depend on the host.
        if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "calibri.ttf")))
        {
            paint.Typeface = SKTypeface.FromFile(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "calibri.ttf"));
        }

        paint.IsAntialias = true;
        paint.TextSize = 11;
        paint.SubpixelText = true;
        paint.TextAlign = SKTextAlign.Left;
        paint.TextEncoding = SKTextEncoding.Utf8;
        var textBounds = new SKRect();
        // The width is the measured advance at text size 11 divided by 3.5, plus one; for example,
        // a measure of 35 gives 35 / 3.5 + 1 = 11.
        var measure = paint.MeasureText(headerText, ref textBounds);
        return new Column
        {
            Min = min,
            Max = max,
            Width = measure / 3.5D + 1,
            CustomWidth = true,
            BestFit = true
        };
    }

    /// <summary>
    /// 自动计算列宽
    /// </summary>
    /// <param name="worksheet"></param>
    public static void AutoFitColumn(this Worksheet? worksheet)
    {
        // Single throws unless the worksheet has exactly one Columns child and one SheetData
        // child; the new Column elements are appended to that Columns element.
        OpenXmlElement columnsElement = worksheet!.Single(i => i is Columns);
        OpenXmlElement sheetData = worksheet!.Single(i => i is SheetData);
        var dictionary = new Dictionary<int, string>();
        foreach (var row in sheetData.Cast<Row>())
        {
            var idx = 0;
            // idx counts cells in the order they are stored, not by their references.
            foreach (var cell in row.Cast<Cell>())
            {
                // CellValue text is used as is, so shared-string cells are measured by their index
                // digits.
                var text = cell.CellValue?.Text ?? string.Empty;
                // TryAdd records the first text seen at a position; later text replaces it only
                // when TextUtil.GetStringUniLength reports it longer.
                if (!dictionary.TryAdd(idx, text) && TextUtil.GetStringUniLength(dictionary[idx]) < TextUtil.GetStringUniLength(text))
                {
                    dictionary[idx] = text;
                }

                idx++;
            }
        }

        foreach (KeyValuePair<int, string> keyValuePair in dictionary)
        {
            // Dictionary keys are zero-based positions, and Column Min/Max are 1-based, hence the
            // + 1.
            columnsElement.Append(CreateColumnData2((uint)(keyValuePair.Key + 1), (uint)(keyValuePair.Key + 1),
                keyValuePair.Value)
            );
        }
    }

    /// <summary>
    /// 自动计算列宽
    /// </summary>
    /// <param name="worksheet"></param>
    /// <param name="sharedStringTable"></param>
    public static void AutoFitColumn(this Worksheet? worksheet, SharedStringTable sharedStringTable)
    {
        OpenXmlElement columnsElement = worksheet!.Single(i => i is Columns);
        OpenXmlElement sheetData = worksheet!.Single(i => i is SheetData);
        var dictionary = new Dictionary<int, string>();
        foreach (var row in sheetData.Cast<Row>())
        {
            var idx = 0;
            // GetCellEnumerator fills in skipped columns, so idx matches the cell's actual column,
            // and GetText resolves shared strings before measuring.
            foreach (var cell in row.GetCellEnumerator())
            {
                var text = cell.GetText(sharedStringTable) ?? string.Empty;
                if (!dictionary.TryAdd(idx, text) && TextUtil.GetStringUniLength(dictionary[idx]) < TextUtil.GetStringUniLength(text))
                {
                    dictionary[idx] = text;
                }

                idx++;
            }
        }

        foreach (KeyValuePair<int, string> keyValuePair in dictionary)
        {
            columnsElement.Append(CreateColumnData2((uint)(keyValuePair.Key + 1), (uint)(keyValuePair.Key + 1),
                keyValuePair.Value)
            );
        }
    }

    /// <summary>
    /// 自动计算列宽
    /// </summary>
    /// <param name="min"></param>
    /// <param name="max"></param>
    /// <param name="text"></param>
    /// <returns></returns>
    public static Column CreateColumnData2(uint min, uint max, string text)
    {
        using var paint = new SKPaint();
        // SimHei is tried first, then Calibri; if neither file exists, the default typeface is
        // used.
        if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "simhei.ttf")))
        {
            paint.Typeface = SKTypeface.FromFile(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "simhei.ttf"));
        }
        else if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                      "calibri.ttf")))
        {
            paint.Typeface = SKTypeface.FromFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                "calibri.ttf"));
        }

        paint.IsAntialias = true;
        paint.TextSize = 11;
        paint.SubpixelText = true;
        paint.TextAlign = SKTextAlign.Left;
        paint.TextEncoding = SKTextEncoding.Utf8;
        var textBounds = new SKRect();
        // The width of "0" is the unit a column width is expressed in, so the text width is
        // converted into that unit.
        var zeroMeasure = paint.MeasureText("0", ref textBounds);
        var measure = paint.MeasureText(text, ref textBounds);
        // Five units of padding are added, and the result is truncated to a multiple of 1/256. For
        // measure 60 and zero width 6: 65 / 6 × 256 ≈ 2773.33, truncated to 2773, then / 256 =
        // 10.83203125.
        var width = Math.Truncate((measure + 5) / zeroMeasure * 256) / 256;
        return new Column
        {
            Min = min,
            Max = max,
            Width = width,
            CustomWidth = true,
            BestFit = true
        };
    }

    /// <summary>
    /// 获取列的下标值
    /// </summary>
    /// <param name="columnName"></param>
    /// <returns></returns>
    public static int GetIndex(string columnName)
    {
        // Looks up the letter name in columnReferencesIndex, so letters not in the map throw
        // KeyNotFoundException.
        return columnReferencesIndex[columnName];
    }

    /// <summary>
    /// 从下标值获取列名
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    public static string GetExcelIndex(int index)
    {
        return columnIndexReferences[index];
    }

    /// <summary>
    /// 移除特殊字符
    /// </summary>
    /// <param name="txt"></param>
    /// <returns></returns>
    public static string ReplaceHexadecimalSymbols(string txt)
    {
        // The class covers control characters other than tab, line feed and carriage return, plus
        // one extra listed character; each match is removed.
        var r = "[\x00-\x08\x0B\x0C\x0E-\x1F\x26]";
        return Regex.Replace(txt, r, "", RegexOptions.Compiled);
    }

    /// <summary>
    /// 移除特殊字符
    /// </summary>
    /// <param name="txt"></param>
    /// <returns></returns>
    public static string ReplaceHexadecimalSymbolsinString(this string txt)
    {
        var r = "[\x00-\x08\x0B\x0C\x0E-\x1F\x26]";
        return Regex.Replace(txt, r, "", RegexOptions.Compiled);
    }

    /// <summary>
    /// 匹配列名
    /// </summary>
    /// <param name="cellReference"></param>
    /// <returns></returns>
    private static string GetColumnName(string cellReference)
    {
        var regex = new Regex("[A-Za-z]+");
        // Returns the first run of letters, for example "AB" from "AB12", or an empty string when
        // there are none.
        return regex.Match(cellReference).Value;
    }

    /// <summary>
    /// 匹配行下标
    /// </summary>
    /// <param name="cellReference"></param>
    /// <returns></returns>
    private static string GetRowIndex(string cellReference)
    {
        var regex = new Regex("[0-9]+");
        // Returns the first run of digits, for example "12" from "AB12".
        return regex.Match(cellReference).Value;
    }

    /// <summary>
    /// 判断引用是否存在
    /// </summary>
    /// <param name="sequenceOfReferences"></param>
    /// <param name="cellReference"></param>
    /// <returns></returns>
    internal static bool HasCellReference(this ListValue<StringValue> sequenceOfReferences, string cellReference)
    {
        int ColumnToInt(string column)
        {
            return columnReferencesIndex[column];
        }

        foreach (var reference in sequenceOfReferences)
        {
            // A reference equal to the cell reference matches directly, which covers single-cell
            // entries.
            if (reference == cellReference)
            {
                return true;
            }

            var rangeOfReferences = reference.InnerText.Split(':');
            if (rangeOfReferences.Length == 2)
            {
                // A two-part range such as "B2:D5" contains "C3" because row 3 lies in 2..5 and
                // column C (3) lies in B..D (2..4). Both bounds are inclusive, and the first part
                // is assumed to be the top-left corner.
                if (int.Parse(GetRowIndex(rangeOfReferences[0])) <= int.Parse(GetRowIndex(cellReference)) &&
                    int.Parse(GetRowIndex(rangeOfReferences[1])) >= int.Parse(GetRowIndex(cellReference)) &&
                    ColumnToInt(GetColumnName(rangeOfReferences[0])) <= ColumnToInt(GetColumnName(cellReference)) &&
                    ColumnToInt(GetColumnName(rangeOfReferences[1])) >= ColumnToInt(GetColumnName(cellReference)))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Maps column numbers to letter names for GetExcelIndex; GetCellEnumerator passes currentCount
    /// + 1, so the keys are read as 1-based.
    /// </summary>
    private static readonly Dictionary<int, string> columnIndexReferences;

    /// <summary>
    /// Inverse of columnIndexReferences, mapping letter names to column numbers; it backs GetIndex,
    /// GetCellEnumerator and the range checks in HasCellReference.
    /// </summary>
    private static readonly Dictionary<string, int> columnReferencesIndex;
    #endregion

}
