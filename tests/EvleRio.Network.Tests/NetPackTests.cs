/*
 * Checks that Pack3 keeps the order of values through Unpack3, and that both methods reject
 * out-of-range input with ArgumentOutOfRangeException.
 */
using System;
using System.Linq;
using EvleRio.Network.Helpers;
using Xunit;

namespace EvleRio.Network.Tests
{
    public class NetPackTests
    {
        [Fact]
        public void Pack3ValuesComeBackInOrder()
        {
            var guid = Guid.NewGuid();
            var packed = NetPack.Pack3(null, true, false, 1.5f, 2.5, -3.25m, 'A', guid, "hi", DayOfWeek.Friday,
                -7L, 300, (byte) 200, (uint) 300, 5000000000UL, new { Name = "n" });

            // Values come back widened: the enum Friday as 5L, signed integers as long, unsigned
            // ones as ulong, and the anonymous object as its JSON text.
            Assert.Equal(new object[] { null, true, false, 1.5f, 2.5, -3.25m, 'A', guid, "hi", 5L,
                -7L, 300L, 200UL, 300UL, 5000000000UL, "{\"Name\":\"n\"}" }, NetPack.Unpack3(packed));
        }

        [Fact]
        public void Pack3RejectsTooManyValuesAndUnpack3RejectsTruncatedData()
        {
            // 256 values are more than Pack3 accepts.
            Assert.Throws<ArgumentOutOfRangeException>(() => NetPack.Pack3(new object[256]));
            var packed = NetPack.Pack3("text", 5000000000UL);
            // Cutting the last byte by count, or keeping only the first 8 bytes, leaves data
            // missing; the test expects an exception instead of short results.
            Assert.Throws<ArgumentOutOfRangeException>(() => NetPack.Unpack3(packed, 0, packed.Length - 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => NetPack.Unpack3(packed.Take(8).ToArray()));
        }
    }
}
