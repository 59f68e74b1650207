using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;

namespace CoreLib.Utils;

public static partial class OpenXmlSpreadsheetExtensions
{
    public static OpenXmlElement AddSheetData(this OpenXmlElement element, SheetData data)
    {
        var e = element.ChildElements.Where(i => i is not Columns and not SheetData).ToList();
        element.RemoveAllChildren();
        element.AppendChild(data);
        element.Append(e);
        return element;
    }

    public static OpenXmlElement AddColumns(this OpenXmlElement element, Columns cols)
    {
        var e = element.ChildElements.Where(i => i is not Columns and not SheetData).ToList();
        element.RemoveAllChildren();
        element.AppendChild(cols);
        element.Append(e);
        return element;
    }
}
