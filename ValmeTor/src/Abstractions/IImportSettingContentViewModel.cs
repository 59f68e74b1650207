/*
 * Settings view-model contract that applies imported key-value strings for a given language.
 */
namespace ValmeTor.Abstractions;

internal interface IImportSettingContentViewModel
{
    Task Import(string language, IDictionary<string, string> values);
}
