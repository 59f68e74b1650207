/*
 * Text held in Chinese and English; Value picks ZH when the current language is zh-Hans, otherwise
 * EN.
 */
using System.Text.Json.Serialization;
using System.Windows;
using CoreLib.Wpf;

namespace ValmeTor.Models;
public class ValueWithTranslation
{
    /// <summary>
    /// Left out of JSON, so only ZH and EN are written.
    /// </summary>
    [JsonIgnore]
    public string Value => Application.Current.GetCurrentLang() == "zh-Hans" ? ZH : EN;
    public string? ZH { get; set; }
    public string? EN { get; set; }
}
