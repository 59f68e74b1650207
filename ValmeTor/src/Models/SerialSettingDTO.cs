/*
 * Holds serial port settings in three shapes. SerialSetting is for runtime use and has an
 * immutable Id. SerialSettingDTO is stored in the LiteDB "serial_settings" collection and keeps
 * parity and stop bits as plain integers. SerialSettingSettingDTO serves the settings lists that
 * SettingObject groups together with TCP, station and product entries.
 */
using CoreLib.DataStorage;
using LiteDB;
using System.IO.Ports;

namespace ValmeTor.Models
{
    internal class SerialSetting(Guid id, string port, int baudRate, Parity parity, StopBits stopBits, bool isRunning)
    {
        public Guid Id { get; } = id;
        public string Port { get; internal set; } = port;
        public int BaudRate { get; internal set; } = baudRate;
        public Parity Parity { get; internal set; } = parity;
        public StopBits StopBits { get; internal set; } = stopBits;
        public bool IsRunning { get; internal set; } = isRunning;
    }

    [CollectionDefinition("serial_settings")]
    internal class SerialSettingDTO : ILiteDbDto
    {
        public SerialSettingDTO(string port, int baudRate, int parity, int stopBits, bool? isRunning)
        {
            Port = port;
            BaudRate = baudRate;
            Parity = parity;
            StopBits = stopBits;
            IsRunning = isRunning;
        }
        [BsonId(true)]
        public Guid Id { get; set; }

        public string Port { get; set; }
        public int BaudRate { get; set; }
        public int Parity { get; set; }
        public int StopBits { get; set; }
        /// <summary>
        /// Nullable in storage, while SerialSetting and SerialSettingSettingDTO use a plain bool.
        /// </summary>
        public bool? IsRunning { get; set; }

        public object GetId() => Id;

        /// <summary>
        /// The argument must be a Guid; any other type throws InvalidCastException.
        /// </summary>
        public void SetId(object Id) => this.Id = (Guid)Id;

        /// <summary>
        /// Describes a non-unique index on Port built from "$.Port", so several records may share
        /// one port name.
        /// </summary>
        public static (string propertyName, BsonExpression expression, bool unique) EnsureIndex()
        {
            return (nameof(Port), BsonExpression.Create("$.Port"), false);
        }
    }

    internal class SerialSettingSettingDTO
    {
        public Guid Id { get; set; }

        public string? Port { get; set; }
        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public StopBits StopBits { get; set; }
        public bool IsRunning { get; set; }
    }

    internal class SettingObject
    {
        public List<SerialSettingSettingDTO> SerialSettings { get; set; }
        public List<TcpSettingSettingDTO> TcpSettings { get; set; }
        public List<StationSettingDTO> Stations { get; set; }
        public List<ProductSettingDTO> Products { get; set; }
    }
}
