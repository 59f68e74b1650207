/*
 * Selects one of two sides, Left as 0 and Right as 1.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace CoreLib.IO
{
    public enum MemoryBufferIndex
    {
        Left = 0,
        Right = 1,
    }
}
