/*
 * Builds two static maps between 1-based column numbers and column letters, and rebuilds a
 * worksheet element's child order so Columns comes first, then SheetData, then the other children
 * in their old order.
 */
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;

namespace CoreLib.Utils;

public static partial class OpenXmlSpreadsheetExtensions
{
    /// <summary>
    /// Fills the column maps: "A" is 1 and "XFD", the last column Excel has, is 16384.
    /// </summary>
    static OpenXmlSpreadsheetExtensions()
    {
        columnIndexReferences = new Dictionary<int, string>();
        columnReferencesIndex = new Dictionary<string, int>();
        for (var index = 1; index <= 16384; index++)
        {
            var name = string.Empty;
            // Base-26 with no zero digit; for 28, (27 % 26) gives 'B', then n becomes 1, giving
            // 'A', so "AB".
            for (var n = index; n > 0; n = (n - 1) / 26)
                name = (char)('A' + (n - 1) % 26) + name;
            columnIndexReferences[index] = name;
            columnReferencesIndex[name] = index;
        }
    }

    public static OpenXmlElement AddSheetData(this OpenXmlElement element, SheetData data)
    {
        var cols = element.GetFirstChild<Columns>();
        // An existing SheetData is left out of this list, so the new data replaces it.
        var e = element.ChildElements.Where(i => i is not Columns and not SheetData).ToList();
        element.RemoveAllChildren();
        if (cols != null) element.AppendChild(cols);
        element.AppendChild(data);
        element.Append(e);
        return element;
    }

    public static OpenXmlElement AddColumns(this OpenXmlElement element, Columns cols)
    {
        // Any existing Columns is dropped and cols takes its place at the front.
        var e = element.ChildElements.Where(i => i is not Columns).ToList();
        element.RemoveAllChildren();
        element.AppendChild(cols);
        element.Append(e);
        return element;
    }
}
