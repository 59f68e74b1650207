/*
 * Settings view-model contract that returns rows of title, value, description and default value.
 */
namespace ValmeTor.Abstractions;

internal interface IExportSettingContentViewModel
{
    Task<List<(string title, string value, string description, string defaultValue)>> Export();
}
