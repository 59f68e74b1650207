using System.Text;
using System.Text.Json;

using CoreLib.Utils;

using ModbusDevice;

using ValmeTor.Abstractions;
using CoreLib.Events;
using ValmeTor.Internals;
using ValmeTor.Models;

using static ValmeTor.Tests.DeviceStations;

namespace ValmeTor.Tests;

/// <summary>
/// The rules the setting pages rest on: a value goes to the device and is read back, and the
/// settings file is AES-encrypted with the program's key.
/// </summary>
[Collection(ContainerFixture.Name)]
public class SettingTests(ContainerFixture fixture)
{
    [Fact]
    public async Task A_setting_written_to_the_device_is_read_back()
    {
        var manager = fixture.Resolve<IStationManager>();
        var name = UniqueName("setting");
        var setpoint = Point("setpoint", 20, RWRole.Read | RWRole.Write);
        var productId = await fixture.AddProduct(name, Point(SpecialIds.equipmentStatus, 0, status: true), setpoint);
        var port = FreePort();
        var (stationId, linkId) = await fixture.AddStationOnTcpServer(name, productId, port, 5);
        using var cts = new CancellationTokenSource();
        var device = new RtuDevice(5);
        device.HoldingRegisters[0] = 1;
        _ = device.DialTcpAsync("127.0.0.1", port, cts.Token);
        var rt = fixture.Resolve<RealTimeDataCenter>();
        for (var i = 0; i < 150 && rt.GetDeviceStatus(stationId) != DeviceStatus.Online; i++) await Task.Delay(200);

        // As the pages write a cell: the text becomes raw data, sent with polling paused, then read back.
        await manager.SuspendPool(linkId);
        try
        {
            var raw = RawPointData.From(setpoint.DataType, setpoint.ControlFormula, "300", null)!;
            await manager.Write(stationId, setpoint, raw.Raw.ToArray());
            Assert.Equal(300, device.HoldingRegisters[20]);
            Assert.Equal(300, Convert.ToInt32((await manager.Read(stationId, setpoint)).GetData(out _)));

            // A 32-bit CD_AB value and a two-byte text go out in the order they are read back in.
            var wide = Point("wide", 40, RWRole.Read | RWRole.Write);
            wide.DataType = DataType.DT_32位_无符号_CD_AB;
            await manager.Write(stationId, wide, RawPointData.From(wide.DataType, null, "70000", null)!.Raw.ToArray());
            Assert.Equal(new ushort[] { 0x1170, 0x0001 }, device.HoldingRegisters[40..42]);
            Assert.Equal(70000d, Convert.ToDouble((await manager.Read(stationId, wide)).GetData(out _)));
            Assert.Equal(RawPointData.From(wide.DataType, null, "70000", null)!.Raw.ToArray(), RawPointData.FromString(wide.DataType, "70000", null, null, null)!.Raw.ToArray());
            var text = Point("text", 50, RWRole.Read | RWRole.Write);
            text.DataType = DataType.DT_字符串;
            await manager.Write(stationId, text, RawPointData.From(text.DataType, null, "OK", null)!.Raw.ToArray());
            Assert.Equal("OK", (await manager.Read(stationId, text)).GetData(out _));

            // Inputs far apart are read in one request, as the multi-point pages read them.
            device.DiscreteInputs[30] = true;
            CollectionPoint[] inputs = [Point("in3", 3, register: RegisterType.Input), Point("in30", 30, register: RegisterType.Input)];
            var read = await manager.ReadSome(stationId, RegisterType.Input, 3, inputs);
            Assert.Equal([false, true], inputs.Select(i => (bool)read[i.PointId].GetData(out _)!));
        }
        finally { manager.ResumePool(linkId); cts.Cancel(); }
    }

    [Fact]
    public void The_settings_file_is_encrypted_with_the_program_key_and_read_back()
    {
        var settings = new SettingObject { SerialSettings = [new SerialSettingSettingDTO { Id = Guid.NewGuid(), Port = "COM7", BaudRate = 9600 }] };
        var file = JsonSerializer.SerializeToUtf8Bytes(settings).AESEncrypt(_GlobalHelper.SETTING_SECURITY_KEY);

        Assert.DoesNotContain("COM7", Encoding.UTF8.GetString(file));
        var back = JsonSerializer.Deserialize<SettingObject>(Encoding.UTF8.GetString(SecurityExtension.AESDecrypt(file, _GlobalHelper.SETTING_SECURITY_KEY)))!;
        Assert.Equal(("COM7", 9600), (back.SerialSettings[0].Port, back.SerialSettings[0].BaudRate));
    }
}
