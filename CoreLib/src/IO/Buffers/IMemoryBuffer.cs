/*
 * Describes a byte buffer laid out as a left region followed by a right region. Default members
 * derive spans, the total length and bounds-checked ref indexers from the two memories and lengths
 * that an implementer supplies.
 */
using System;

namespace CoreLib.IO.Buffers
{
    public interface IMemoryBuffer : IDisposable
    {
        Memory<byte> LeftMemory { get; }

        Memory<byte> RightMemory { get; }

        Memory<byte> Memory { get; }

        protected int RigthLength { get; }

        protected int LeftLength { get; }

        public Span<byte> LeftSpan => LeftMemory.Span;

        public Span<byte> RightSpan => RightMemory.Span;

        public Span<byte> Span => Memory.Span;

        /// <summary>
        /// Length counts both regions.
        /// </summary>
        public int Length => RigthLength + LeftLength;

        /// <summary>
        /// A plain integer index addresses only the right region, so index 0 is the first byte
        /// after the left region. Returning by ref lets callers write that byte in place.
        /// </summary>
        public ref byte this[int index]
        {
            get
            {
                if (index >= RigthLength || index < 0)
                    throw new IndexOutOfRangeException();

                return ref RightSpan[index];
            }
        }

        /// <summary>
        /// The tuple picks a region and an offset within it; an enum value other than Left or Right
        /// throws NotSupportedException.
        /// </summary>
        public ref byte this[(MemoryBufferIndex, int) index]
        {
            get
            {
                switch (index.Item1)
                {
                    case MemoryBufferIndex.Left:
                        if (index.Item2 >= LeftLength || index.Item2 < 0)
                            throw new IndexOutOfRangeException();

                        return ref LeftSpan[index.Item2];

                    case MemoryBufferIndex.Right:
                        if (index.Item2 >= RigthLength || index.Item2 < 0)
                            throw new IndexOutOfRangeException();

                        return ref RightSpan[index.Item2];
                }
                throw new NotSupportedException();
            }
        }
    }
}
