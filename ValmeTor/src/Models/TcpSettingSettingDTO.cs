namespace ValmeTor.Models;

/// <summary>
/// Fully settable copy of TcpSetting's fields, with no storage attributes.
/// </summary>
class TcpSettingSettingDTO
{
    public Guid Id { get; set; }
    public string Name { get; set; }

    public Uri IPEndPoint { get; set; }

    public int Type { get; set; }
    public bool IsRunning { get; set; }
}
