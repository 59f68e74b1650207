/*
 * Exports archived readings to a one-sheet Open XML workbook at filePath. Points are narrowed to
 * readable, non-Info points that are shown in both group and platform, and their order fixes the
 * column order. The sheet holds a device-name row merged over A1:D1, then a header row of "Time"
 * plus one title per point, then one row per archive pack. A data row is kept only when every cell
 * has text other than "--". Labels are Chinese when the current language is exactly "zh-Hans" and
 * English otherwise.
 */
using CoreLib.Utils;
using CoreLib.Wpf;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ValmeTor.Models;
using ValmeTor.Resources.Language;
using LiteDB;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Application = System.Windows.Application;
using Setter = System.Windows.Setter;

namespace ValmeTor.Internals
{
    static class ExcelHelper
    {
        /// <summary>
        /// Each pack in datas is looked up by "MT_Timestamp" and by each point's PointId, and each
        /// pack yields at most one row.
        /// </summary>
        public static void GenHistoryExcel(string filePath, IEnumerable<CollectionPoint2> _points, List<ArchiveDataPack> datas, string deviceName)
        {
            var points = _points.Where(i => i.RWRole == RWRole.Read).Where(i => !(i.Type == PointType.Info)).Where(i => i.GroupDisplay).Where(i => i.PlatformDisplayConfig).ToList();
            var lang = Application.Current.GetCurrentLang();
            // The date-time format is fetched once through the application's Invoke and reused for
            // every timestamp cell.
            var timeFormat = Application.Current.Invoke(() => Resources.Language.Resources.Format_DateTime);
            using SpreadsheetDocument spreadsheet = SpreadsheetDocument.Create(filePath, SpreadsheetDocumentType.Workbook);
            // The finally block saves the document, so rows already appended are written even when
            // an exception escapes; the using declaration then disposes it.
            try
            {
                WorkbookPart workbookPart = spreadsheet.AddWorkbookPart();
                WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                var stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
                workbookPart.Workbook = new Workbook();
                worksheetPart.Worksheet = new Worksheet();
                stylesPart.Stylesheet = new Stylesheet();
                var sheets = spreadsheet.WorkbookPart.Workbook.AppendChild(new Sheets());
                // Columns, SheetData and MergeCells are appended in this order because the
                // worksheet schema requires cols before sheetData before mergeCells, and
                // spreadsheet applications reject other orders.
                worksheetPart.Worksheet.AppendChild(new Columns());
                var sheetData = worksheetPart.Worksheet.AppendChild(new SheetData());
                MergeCells mergeCells = worksheetPart.Worksheet.AppendChild(new MergeCells());
                // The Sheet ties the name "data" to the worksheet part through its relationship
                // id; without it the workbook lists no sheet.
                Sheet sheet = new()
                {
                    Name = "data",
                    SheetId = 1,
                    Id = spreadsheet.WorkbookPart.GetIdOfPart(worksheetPart)
                };
                sheets.AppendChild(sheet);
                var cellIndex = 0;

                var row = new Row();
                if (lang == "zh-Hans")
                    row.Append(
                        new Cell() { DataType = CellValues.String, CellValue = new CellValue($"设备名称: {deviceName}") }
                    );
                else
                    row.Append(
                        new Cell() { DataType = CellValues.String, CellValue = new CellValue($"Device: {deviceName}") }
                    );
                sheetData.Append(row);
                cellIndex += 1;

                // The device-name cell spans the first four columns however many point columns
                // follow.
                mergeCells.Append(new MergeCell() { Reference = "A1:D1" });

                row = new Row();
                if (lang == "zh-Hans")
                    row.Append(new Cell() { DataType = CellValues.String, CellValue = new CellValue("时间") });
                else
                    row.Append(new Cell() { DataType = CellValues.String, CellValue = new CellValue("Time") });

                foreach (var point in points)
                {
                    // For GroupName "Pump", Name "Flow" and Unit "m3/h" the title is
                    // "Pump-Flow(m3/h)". A null Unit gives "Pump-Flow", while an empty Unit still
                    // adds "()".
                    var subTitle = $"{point.GroupName}-{point.Name}{(point.Unit == null ? string.Empty : $"({point.Unit})")}"; ;
                    row.Append(
                        new Cell() { DataType = CellValues.String, CellValue = new CellValue($"{subTitle}") }
                        );
                }
                sheetData.Append(row);
                cellIndex += 1;

                foreach (var data in datas)
                {
                    var dataCellIndex = 0;
                    Row row2 = new Row();
                    Cell dateCell = new()
                    {
                        DataType = CellValues.String,
                    };
                    // Without a timestamp the date cell gets no value, so its InnerText is empty
                    // and the check below drops the row.
                    if (data.TryGetValue("MT_Timestamp", out BsonValue timestamp))
                    {
                        // The stored value is read as Unix milliseconds and shown in local time;
                        // for example, 0 becomes 1970-01-01 00:00 UTC shifted to the machine's
                        // time zone.
                        var time = DateTimeOffset.FromUnixTimeMilliseconds((long)timestamp).ToLocalTime();
                        var @string = time.ToString(timeFormat);
                        dateCell.CellValue = new CellValue(@string.ToString());
                    }
                    row2.Append(dateCell);
                    dataCellIndex += 1;

                    foreach (var point in points)
                    {
                        try
                        {
                            Cell cell = new()
                            {
                                DataType = CellValues.String
                            };
                            // If the pack lacks this point, the cell stays empty. A null raw value
                            // writes "--". Either way the check below skips the whole row.
                            if (data.TryGetValue(point.PointId, out BsonValue value))
                            {
                                object? val = value.RawValue;
                                if (val == null)
                                {
                                    cell.CellValue = new CellValue("--");
                                }
                                else
                                {
                                    // The first tuple element replaces the raw value; the other
                                    // two are texts that take over the cell below when either is
                                    // present.
                                    var (realVal, displayVale, unit) = point.GetDisplayValue(val)!.Value;
                                    val = realVal;
                                    // Bits become "1" or "0". The three time types treat the value
                                    // as DateTime ticks and format it with the matching resource
                                    // format. DT_录入型 values are JSON text whose Value is written.
                                    // A failed cast or parse lands in the catch.
                                    if (point.DataType == DataType.DT_位)
                                        val = (bool)val ? "1" : "0";
                                    if (point.DataType == DataType.DT_16位时分)
                                        val = new DateTime((long)val).ToString(Resources.Language.Resources.Format_TimeOnly_HS);
                                    if (point.DataType == DataType.DT_48位时分秒)
                                        val = new DateTime((long)val).ToString(Resources.Language.Resources.Format_TimeOnly);
                                    if (point.DataType == DataType.DT_48位年月日时分秒)
                                        val = new DateTime((long)val).ToString(Resources.Language.Resources.Format_DateTime);
                                    if (point.DataType == DataType.DT_录入型)
                                        val = System.Text.Json.JsonSerializer.Deserialize<ValueWithTranslation>((string)val)!.Value;
                                    // When either text is non-empty, the cell shows the second
                                    // tuple element under "zh-Hans" and the third otherwise, and
                                    // val is not used; the converted val is written only when both
                                    // texts are empty.
                                    if (!string.IsNullOrEmpty(displayVale) || !string.IsNullOrEmpty(unit))
                                    {
                                        if (lang == "zh-Hans")
                                            cell.CellValue = new CellValue(displayVale ?? "");
                                        else
                                            cell.CellValue = new CellValue(unit ?? "");
                                    }
                                    else
                                    {
                                        cell.CellValue = new CellValue($"{val}");
                                    }
                                }


                            }
                            row2.Append(cell);
                        }
                        catch (Exception ex)
                        {
                            CoreLib.GlobalHelper.Default.ExtraObject.Logger.LogWarning(ex, "{caller} has some getdata format errors.", nameof(GenHistoryExcel));
                            // The point keeps its column with a "--" cell, so the row is dropped below.
                            row2.Append(new Cell() { DataType = CellValues.String, CellValue = new CellValue("--") });
                        }
                        finally
                        {
                            dataCellIndex += 1;
                        }
                    }
                    // Count(i => true) counts the row's cells, so a row holding only the date
                    // cell, as with no points, is discarded. Otherwise a single empty or "--" cell
                    // drops the row: with three points, all four cells must carry text.
                    if (row2.Count(i => true) != 1 && row2.Count(i => string.IsNullOrEmpty(i.InnerText) || "--".Equals(i.InnerText)) <= 0)
                    {
                        sheetData.Append(row2);
                        cellIndex += 1;
                    }

                }
                worksheetPart.Worksheet.AutoFitColumn();
            }
            finally
            {
                spreadsheet.Save();
            }
        }
    }
}
