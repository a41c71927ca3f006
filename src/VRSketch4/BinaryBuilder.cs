/*
 * Appends little-endian values to a growing byte array and returns a copy of what was written.
 * Every add goes through Reserve, which grows the array and advances the write position.
 * OverwriteInt can change a value that is already written.
 */
using System;
using System.Buffers.Binary;
using UnityEngine;

namespace VRSketch4
{
    // Builds a little-endian binary message; GetBuffer() returns the bytes added since Clear().
    public class BinaryBuilder
    {
        byte[] buffer = new byte[256];
        int position;

        public int Position => position;

        public void Clear()
        {
            position = 0;
        }

        Span<byte> Reserve(int size)
        {
            // The array at least doubles. At position 200 in a 256-byte array, a 400-byte
            // reservation gives max(512, 600) = 600 bytes. Clear() keeps the grown array.
            if (position + size > buffer.Length)
                Array.Resize(ref buffer, Math.Max(buffer.Length * 2, position + size));
            var span = buffer.AsSpan(position, size);
            position += size;
            return span;
        }

        public void AddByte(byte x) => Reserve(1)[0] = x;
        public void AddUShort(ushort x) => BinaryPrimitives.WriteUInt16LittleEndian(Reserve(2), x);
        public void AddInt(int x) => BinaryPrimitives.WriteInt32LittleEndian(Reserve(4), x);
        public void AddUInt(uint x) => BinaryPrimitives.WriteUInt32LittleEndian(Reserve(4), x);
        public void AddFloat(float x) => BinaryPrimitives.WriteSingleLittleEndian(Reserve(4), x);

        public void AddVector3(Vector3 v)
        {
            AddFloat(v.x);
            AddFloat(v.y);
            AddFloat(v.z);
        }

        // One 32-bit word: the three Euler angles on 10 bits each (x << 20 | y << 10 | z),
        // in steps of 360/1024 degrees.  O_Hand.UpdateHandFromCloud() reads the same format.
        public void AddLowPrecisionQuaternion(Quaternion q)
        {
            Vector3 e = q.eulerAngles;
            AddInt(Quantize(e.x) << 20 | Quantize(e.y) << 10 | Quantize(e.z));
        }

        static int Quantize(float degrees)
        {
            // The & 1023 wraps the rounded step into 0..1023. For example, 359.9 degrees rounds to
            // 1024, which becomes 0, the same as 0 degrees.
            return (int)Math.Round(degrees * (1024 / 360.0)) & 1023;
        }

        public void OverwriteInt(int offset, int x)
        {
            // Only bytes already written since Clear() can be overwritten. The write happens in
            // place and does not move Position.
            if (offset < 0 || offset + 4 > position)
                throw new ArgumentOutOfRangeException(nameof(offset));
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(offset, 4), x);
        }

        public byte[] GetBuffer()
        {
            // Returns a copy, so later adds or a Clear() leave the returned array unchanged.
            return buffer.AsSpan(0, position).ToArray();
        }
    }
}
