/*
 * None is explicitly 0, and Serial and Tcp follow as 1 and 2.
 */
namespace ValmeTor.Models;

internal enum StationCommType
{
    None = 0,
    Serial,
    Tcp
}
