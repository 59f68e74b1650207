/*
 * Implements the split buffer over memory rented from the shared pool, with the left region first
 * and the right region directly after it.
 */
using System;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;

namespace CoreLib.IO.Buffers
{
    public record MemoryBuffer(IMemoryOwner<byte> Buffers, int RigthLength, int LeftLength = 0) : IMemoryBuffer
    {
        public Memory<byte> LeftMemory => this.Buffers.Memory.Slice(0, LeftLength);

        public Memory<byte> RightMemory => this.Buffers.Memory.Slice(LeftLength, RigthLength);

        public Memory<byte> Memory => this.Buffers.Memory.Slice(0, LeftLength + RigthLength);

        public Span<byte> Span => Memory.Span;

        /// <summary>
        /// Disposing returns the memory to the pool, so spans taken earlier must not be used
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            this.Buffers.Dispose();
        }

        /// <summary>
        /// Rent may hand back more memory than asked for, so the slices above hide the extra tail;
        /// the whole rented block is zeroed first. For Create(8, 2), bytes 0–1 form the left region
        /// and bytes 2–9 the right.
        /// </summary>
        public static MemoryBuffer Create(int rightLength, int leftLength = 0)
        {
            var memoryOwner = MemoryPool<byte>.Shared.Rent(leftLength + rightLength);
            memoryOwner.Memory.Span.Fill(0);
            return new MemoryBuffer(memoryOwner, rightLength, leftLength);
        }
    }
}
