/*
 * Reads little-endian values in order from a byte array. Each read takes its bytes through Take,
 * which checks the range and moves Position forward. Position can also be set directly to jump
 * within the message.
 */
using System;
using System.Buffers.Binary;
using UnityEngine;

namespace VRSketch4
{
    // Reads back what BinaryBuilder wrote.  Position is the offset of the next byte to read.
    public class BinaryUnbuilder
    {
        readonly byte[] buffer;

        public int Position { get; set; }

        public BinaryUnbuilder(byte[] buffer)
        {
            this.buffer = buffer;
        }

        public bool HasMoreData() => Position < buffer.Length;

        ReadOnlySpan<byte> Take(int size)
        {
            // A negative or too-large Position fails before any byte is read, and Position stays
            // where it was.
            if (Position < 0 || Position + size > buffer.Length)
                throw new IndexOutOfRangeException("reading past the end of the binary message");
            var span = new ReadOnlySpan<byte>(buffer, Position, size);
            Position += size;
            return span;
        }

        public byte NextByte() => Take(1)[0];
        public short NextShort() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
        public ushort NextUShort() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public int NextInt() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public uint NextUInt() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public float NextFloat() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));

        public Vector3 NextVector3()
        {
            float x = NextFloat(), y = NextFloat(), z = NextFloat();
            return new Vector3(x, y, z);
        }

        public Quaternion NextLowPrecisionQuaternion()
        {
            int word = NextInt();
            const float step = 360f / 1024f;
            // Shifting and then masking takes the three 10-bit fields back out, and the mask also
            // drops any sign bits from the shift. Each step is 360/1024 degrees, so field value
            // 512 gives 180 degrees.
            return Quaternion.Euler(((word >> 20) & 1023) * step, ((word >> 10) & 1023) * step, (word & 1023) * step);
        }
    }
}
