/*
 * Wraps Unity's clock readings in a Time struct whose arithmetic, ordering, equality and hashing
 * all work on its single seconds field. The static properties build a fresh instant on each read.
 * Adding or subtracting a double shifts an instant, and subtracting two instants gives float
 * seconds.
 */
using System;
using System.Globalization;

namespace BaroqueUI
{
    // Unity's clocks as double-precision instants, so that differences and timeouts stay exact
    // in long sessions.  Differences of two instants are plain float seconds.
    public static class Timed
    {
        /// <summary>
        /// Reads Unity's float clock at each call and widens it to double; nothing is cached.
        /// </summary>
        public static Time time => new Time(UnityEngine.Time.time);
        public static Time unscaledTime => new Time(UnityEngine.Time.unscaledTime);
        public static double realtimeSinceStartup => UnityEngine.Time.realtimeSinceStartup;

        [Serializable]
        public struct Time : IEquatable<Time>, IComparable<Time>
        {
            public double seconds;    // 0 means "not set" to many callers

            public Time(double seconds)
            {
                this.seconds = seconds;
            }

            public static readonly Time Zero = new Time(0);
            public static readonly Time PositiveInfinity = new Time(double.PositiveInfinity);
            public static readonly Time NegativeInfinity = new Time(double.NegativeInfinity);

            /// <summary>
            /// On equal seconds both Max and Min return 'a'; if either is NaN the comparison is
            /// false and 'b' is returned.
            /// </summary>
            public static Time Max(Time a, Time b) => a.seconds >= b.seconds ? a : b;
            public static Time Min(Time a, Time b) => a.seconds <= b.seconds ? a : b;

            // (seconds * factor) modulo 'modulo', in [0, modulo): e.g. an angle turning at 'factor' degrees per second
            public float MultiplyModulo(float factor, float modulo)
            {
                // C#'s % keeps the sign of the dividend, so the next line shifts negatives:
                // seconds -1, factor 90, modulo 360 gives -90, then 270; seconds 2.5 gives 225
                // directly.
                double r = (seconds * factor) % modulo;
                return (float)(r < 0 ? r + modulo : r);
            }

            public static explicit operator Time(double seconds) => new Time(seconds);

            public static Time operator +(Time t, double delta) => new Time(t.seconds + delta);
            public static Time operator -(Time t, double delta) => new Time(t.seconds - delta);
            /// <summary>
            /// The subtraction is done in double and only the difference is narrowed to float.
            /// </summary>
            public static float operator -(Time a, Time b) => (float)(a.seconds - b.seconds);

            public static bool operator <(Time a, Time b) => a.seconds < b.seconds;
            public static bool operator >(Time a, Time b) => a.seconds > b.seconds;
            public static bool operator <=(Time a, Time b) => a.seconds <= b.seconds;
            public static bool operator >=(Time a, Time b) => a.seconds >= b.seconds;
            public static bool operator ==(Time a, Time b) => a.seconds == b.seconds;
            public static bool operator !=(Time a, Time b) => a.seconds != b.seconds;

            /// <summary>
            /// Uses ==, so a NaN instant is not Equal to itself, while CompareTo through
            /// double.CompareTo ranks NaN equal to NaN and below every other value.
            /// </summary>
            public bool Equals(Time other) => seconds == other.seconds;
            public override bool Equals(object obj) => obj is Time && seconds == ((Time)obj).seconds;
            public override int GetHashCode() => seconds.GetHashCode();
            public int CompareTo(Time other) => seconds.CompareTo(other.seconds);
            /// <summary>
            /// Three decimals in the invariant culture: 12.3456 prints as "12.346".
            /// </summary>
            public override string ToString() => seconds.ToString("F3", CultureInfo.InvariantCulture);
        }
    }
}
