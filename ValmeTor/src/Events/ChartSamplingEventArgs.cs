/*
 * Declares an event-argument type with no members, so it carries no data.
 */
namespace ValmeTor.Events;

internal class ChartSamplingEventArgs {
   
}
