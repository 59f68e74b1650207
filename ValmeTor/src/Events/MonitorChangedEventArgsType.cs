/*
 * Bit flags where generation periods use 1 to 8 and cost periods use 16 to 128, so
 * GenDayPower|CostDayPower is 17.
 */
namespace ValmeTor.Events;

[Flags]
enum MonitorChangedEventArgsType
{
    GenDayPower = 1,
    GenMonthPower = 2,
    GenYearPower = 4,
    GenTotalPower = 8,
    CostDayPower = 16,
    CostMonthPower = 32,
    CostYearPower = 64,
    CostTotalPower = 128,
}
