/*
 * Settings view-model contract with a single asynchronous hook named Loaded.
 */
namespace ValmeTor.Abstractions;

internal interface ISettingContentViewModel
{
    Task Loaded();
}
