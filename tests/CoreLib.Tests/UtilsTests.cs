/*
 * Unit tests for CoreLib helpers, each one self-contained: it builds its own input (fixed byte
 * frames, random AES keys, GUID names, a fresh temp folder) and checks results or thrown exception
 * types. The only shared state is GlobalHelper.Default, which the switch test reaches with a GUID
 * name so no other user of that instance can hold the same switch.
 */
using System.Security.Cryptography;
using CoreLib.Exceptions;
using CoreLib.IO.Checks;
using CoreLib.NativeClasses;
using CoreLib.Utils;
using DocumentFormat.OpenXml.Spreadsheet;

namespace CoreLib.Tests;

public class UtilsTests
{
    [Fact]
    public void ModbusCrcMatchesKnownFrames()
    {
        byte[] frame = [0x01, 0x03, 0x00, 0x00, 0x00, 0x0A];
        // Check16Modbus compares against the CRC as a number, so the byte-swapped 0xC5CD must
        // fail. Written little-endian, as RtuDevice frames do, 0xCDC5 goes on the wire as C5 CD.
        Assert.Equal(0xCDC5, CRC.Calculate16Modbus(frame));
        Assert.Equal(0xBE89, CRC.Calculate16Modbus(new byte[] { 0xF8, 0x45, 0x00, 0x01, 0x01, 0xF8 }));
        Assert.True(CRC.Check16Modbus(frame, 0xCDC5));
        Assert.False(CRC.Check16Modbus(frame, 0xC5CD));
    }

    [Fact]
    public void BcdAndSwappedByteOrdersRoundTrip()
    {
        // Each nibble holds one decimal digit: 0x12 0x34 reads as 1234 and 907 writes as 09 07.
        // 10000 needs five digits and a one-byte span holds only two, so both are out of range.
        Assert.Equal(1234, BinaryPrimitivesExtensions.ReadUBcd16(new byte[] { 0x12, 0x34 }));
        var bcd = new byte[2];
        BinaryPrimitivesExtensions.WriteUBcd16(bcd, 907);
        Assert.Equal(new byte[] { 0x09, 0x07 }, bcd);
        Assert.Throws<ArgumentOutOfRangeException>(() => BinaryPrimitivesExtensions.WriteUBcd16(new byte[2], 10000));
        Assert.Throws<ArgumentOutOfRangeException>(() => BinaryPrimitivesExtensions.ReadUBcd16(new byte[1]));

        var buffer = new byte[8];
        BinaryPrimitivesExtensions.WriteInt32BigEndianSwap(buffer, -123456);
        Assert.Equal(-123456, BinaryPrimitivesExtensions.ReadInt32BigEndianSwap(buffer));
        BinaryPrimitivesExtensions.WriteDoubleBigEndianSwap(buffer, 12.5);
        Assert.Equal(12.5, BinaryPrimitivesExtensions.ReadDoubleBigEndianSwap(buffer));
        Assert.Equal(0xCCDDAABBu, BinaryPrimitivesExtensions.ReverseEndiannessSwap(0xAABBCCDDu));
    }

    [Fact]
    public void AesEncryptionRoundTripsAndNeedsTheKey()
    {
        var key = RandomNumberGenerator.GetBytes(16);
        var plain = System.Text.Encoding.UTF8.GetBytes("{\"stations\":[1,2,3]}");
        // ThrowsAny accepts any CryptographicException subtype from decrypting with a second
        // random key. An empty cipher array counts as missing input and gives
        // ArgumentNullException.
        var cipher = plain.AESEncrypt(key);
        Assert.NotEqual(plain, cipher);
        Assert.Equal(plain, SecurityExtension.AESDecrypt(cipher, key));
        Assert.ThrowsAny<CryptographicException>(() => SecurityExtension.AESDecrypt(cipher, RandomNumberGenerator.GetBytes(16)));
        Assert.Throws<ArgumentNullException>(() => SecurityExtension.AESDecrypt([], key));
    }

    [Fact]
    public void InputChecksRejectBadValues()
    {
        // Parsing is strict: a leading space makes " 3.5" fail. "5.2" is rejected as an Int32. The
        // max bound is inclusive, so 5 passes against 5 and 5.1 fails. An octet of 300 fails the
        // IP check.
        Assert.Throws<VerifyException>(() => "".CheckNullOrEmpty("empty"));
        Assert.Throws<VerifyException>(() => TH.CheckNullOrEmpty(null!, "empty"));
        Assert.Throws<VerifyException>(() => ((object?)null).CheckNull("null"));
        Assert.Equal(3.5, "3.5".CheckNumber("nan"));
        Assert.Throws<VerifyException>(() => " 3.5".CheckNumber("nan"));
        Assert.Equal(502, "502".CheckInt32("int"));
        Assert.Throws<VerifyException>(() => "5.2".CheckInt32("int"));
        ThrowHelper.CheckDoubleMax(5, "max", 5);
        Assert.Throws<VerifyException>(() => ThrowHelper.CheckDoubleMax(5.1, "max", 5));
        Assert.Throws<VerifyException>(() => ThrowHelper.CheckDoubleMin(-0.1, "min", 0));
        ThrowHelper.CheckIpAddress("192.168.1.20", "ip");
        Assert.Throws<VerifyException>(() => ThrowHelper.CheckIpAddress("300.1.1.1", "ip"));
    }

    [Fact]
    public void SpreadsheetColumnsAreNumberedFromA()
    {
        // Columns are 1-based base-26 letters: AB = 1*26 + 2 = 28, and 16384 maps to XFD.
        Assert.Equal(1, OpenXmlSpreadsheetExtensions.GetIndex("A"));
        Assert.Equal(28, OpenXmlSpreadsheetExtensions.GetIndex("AB"));
        Assert.Equal("XFD", OpenXmlSpreadsheetExtensions.GetExcelIndex(16384));

        var row = new Row { RowIndex = 2 };
        // The row only has A2 and C2; the enumerator yields a B2 for the gap, so callers see
        // consecutive cells.
        row.Append(new Cell { CellReference = "A2" }, new Cell { CellReference = "C2" });
        Assert.Equal(new[] { "A2", "B2", "C2" }, row.GetCellEnumerator().Select(c => c.CellReference!.Value));
        // Both the control character and the ampersand are removed from the result.
        Assert.Equal("ab", "a\u0001b&".ReplaceHexadecimalSymbolsinString());

        var sheetData = new SheetData(new Row(new Cell { CellValue = new CellValue("x") }, new Cell { CellValue = new CellValue("a much longer text") }));
        var worksheet = new Worksheet(new Columns(), sheetData);
        // AutoFitColumn adds one Column per cell of the row, wider for the longer text.
        worksheet.AutoFitColumn();
        var widths = worksheet.GetFirstChild<Columns>()!.Elements<Column>().Select(c => c.Width!.Value).ToArray();
        Assert.Equal(2, widths.Length);
        Assert.True(widths[1] > widths[0]);

        // Adding the columns keeps the rows, and adding rows keeps the columns, columns first.
        Assert.Equal(new[] { "Columns", "SheetData" }, new Worksheet(new SheetData(new Row())).AddColumns(new Columns()).ChildElements.Select(e => e.GetType().Name));
        Assert.Equal(new[] { "Columns", "SheetData" }, new Worksheet(new Columns()).AddSheetData(new SheetData()).ChildElements.Select(e => e.GetType().Name));
    }

    [Fact]
    public void GlobalSwitchesTurnOnOnceAndOff()
    {
        var helper = GlobalHelper.Default;
        var name = Guid.NewGuid().ToString();
        // SetSwitch returns true only when the switch was off, and CloseSwitch only when it was
        // on. CheckSwitch with several names is true as soon as one of them is on.
        Assert.False(helper.CheckSwitch(name));
        Assert.True(helper.SetSwitch(name));
        Assert.False(helper.SetSwitch(name));
        Assert.True(helper.CheckSwitch("other", name));
        Assert.True(helper.CloseSwitch(name));
        Assert.False(helper.CloseSwitch(name));
        Assert.False(helper.CheckSwitch(name));
    }

    [Fact]
    public async Task DoTimesRetriesReportsAndBreaks()
    {
        var attempts = new List<int>();
        var calls = 0;
        // With three tries, the first two attempts throw and the third returns 42. The callback
        // fires only for failed attempts, with numbers 1 and 2.
        var result = await MethodExtensions.DoTimes(async () =>
        {
            await Task.Yield();
            if (++calls < 3) throw new TimeoutException();
            return 42;
        }, 3, (ex, i) => attempts.Add(i));
        Assert.Equal(42, result);
        Assert.Equal(new[] { 1, 2 }, attempts);

        calls = 0;
        // When every try fails, the last exception propagates after exactly three calls.
        await Assert.ThrowsAsync<TimeoutException>(() => ((Func<Task>)(() => { calls++; throw new TimeoutException(); })).DoTimes(3));
        Assert.Equal(3, calls);

        calls = 0;
        // BreakDoTimesException ends retrying at once and surfaces its inner exception, not the
        // wrapper.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => MethodExtensions.DoTimes(() =>
        {
            calls++;
            throw new BreakDoTimesException(new ObjectDisposedException("client"));
        }, 3));
        Assert.Equal(1, calls);

        calls = 0;
        // With the fourth argument returning true, the first IOException ends the run after one
        // call, despite five tries allowed.
        await Assert.ThrowsAsync<IOException>(() => MethodExtensions.DoTimes(() => { calls++; throw new IOException(); }, 5, null, () => true));
        Assert.Equal(1, calls);

        // CatchError returns the exception thrown, or null when the action completes.
        Assert.IsType<IOException>(MethodExtensions.CatchError(() => throw new IOException()));
        Assert.Null(MethodExtensions.CatchError(() => { }));
    }

    [Fact]
    public void DataFolderContentMovesWithItsSubfolders()
    {
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var from = Path.Combine(root, "old");
        Directory.CreateDirectory(Path.Combine(from, "data"));
        File.WriteAllText(Path.Combine(from, "data", "info.db"), "db");
        File.WriteAllText(Path.Combine(from, "a.txt"), "a");

        // The target folder does not exist yet and is created. Subfolders move along, and the
        // source is left empty. A missing source returns false.
        Assert.True(Shell32Helper.MoveDirectoryContent(from, Path.Combine(root, "new")));
        Assert.Equal("db", File.ReadAllText(Path.Combine(root, "new", "data", "info.db")));
        Assert.Empty(Directory.EnumerateFileSystemEntries(from));
        Assert.False(Shell32Helper.MoveDirectoryContent(Path.Combine(root, "missing"), Path.Combine(root, "new")));
        // A new folder inside the old one is refused and the data stays where it was.
        Assert.False(Shell32Helper.MoveDirectoryContent(Path.Combine(root, "new"), Path.Combine(root, "new", "inner")));
        Assert.Equal("a", File.ReadAllText(Path.Combine(root, "new", "a.txt")));
    }
}
