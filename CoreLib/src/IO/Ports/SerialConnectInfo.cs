/*
 * Immutable set of serial line settings, plus a helper that lists the machine's serial port names.
 */
using System.IO.Ports;
using System.Linq;

namespace CoreLib.IO.Ports
{
    public class SerialConnectInfo
    {
        public SerialConnectInfo(
            string port,
            int baudRate,
            Parity parity,
            int dataBits,
            StopBits stopBits)
        {
            Port = port;
            BaudRate = baudRate;
            Parity = parity;
            DataBits = dataBits;
            StopBits = stopBits;
        }

        public string Port { get; }
        public int BaudRate { get; }
        public Parity Parity { get; }
        public int DataBits { get; }
        public StopBits StopBits { get; }
    }

    public static class SerialPortExtension
    {
        /// <summary>
        /// The names from SerialPort.GetPortNames are ordered by Utils.NumericStringComparer and
        /// copied into a new array.
        /// </summary>
        public static string[] GetPortNames()
        {
            return SerialPort.GetPortNames()
                        .OrderBy(i => i, new Utils.NumericStringComparer()).ToArray();
        }
    }
}
