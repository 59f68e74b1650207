/*
 * None is 0, and the later intervals take the values 1 to 6 in declaration order.
 */
namespace ValmeTor.Models;

public enum PollInterval
{
    None,

    ThirtySecond,

    OneMinute,

    ThreeMinutes,

    FiveMinutes,

    TenMinutes,

    ThirtyMinutes
}
