/*
 * Describes one history column through public settable properties: its Chinese and English titles,
 * data type, length (default 1), offset, unit and multiple (default 1).
 */
using CoreLib.DataStorage;
using CoreLib.Wpf;
using ValmeTor.Models;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using System.Windows;

namespace ValmeTor.Internals
{
    public class HistoryHeaderFile
    {
        public string TitleZHCN { get; set; } = string.Empty;
        public string TitleEN { get; set; } = string.Empty;
        /// <summary>
        /// LocalTitle is computed on each read and left out of JSON; any language other than
        /// "zh-Hans" gets TitleEN.
        /// </summary>
        [JsonIgnore]
        public string LocalTitle => Application.Current.GetCurrentLang() switch
        {
            "zh-Hans" => TitleZHCN,
            _ => TitleEN
        };
        public DataType? DataType { get; set; }
        public ushort? Length { get; set; } = 1;
        public ushort? Offset { get; set; }
        public string? Unit { get; set; }
        public float? Multiple { get; set; } = 1;
    }
}
