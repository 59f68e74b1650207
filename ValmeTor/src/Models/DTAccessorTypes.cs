namespace ValmeTor.Models;

/// <summary>
/// Transceiver type codes, as in DTParamsChangedEventArgs.Type and StationManager.GetDTType.
/// </summary>
static class DTAccessorTypes
{
    public const int SerialServer = 0, TcpClient = 1, TcpServer = 2;
}

/// <summary>
/// TcpSetting.Type codes.
/// </summary>
static class TcpType
{
    public const int Client = 0, Server = 1;
}
