/*
 * Three argument kinds where Normal is zero and is therefore the default value.
 */
namespace ValmeTor.Models;

public enum ArgsType
{
    Normal,

    Input,

    Calculate
}
