/*
 * Zero through Four take the underlying values 0 to 4 in declaration order.
 */
namespace ValmeTor.Models;

public enum Decimals
{
    Zero,

    One,

    Two,

    Three,

    Four,
}
