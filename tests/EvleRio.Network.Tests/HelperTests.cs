/*
 * Checks the byte helpers: gzip round trips through both Decompress overloads, big- and
 * little-endian conversion, and the own-IP and user-name lookups.
 */
using System.Linq;
using System.Net.Sockets;
using System.Text;
using EvleRio.Network.Helpers;
using Xunit;

namespace EvleRio.Network.Tests
{
    public class HelperTests
    {
        [Fact]
        public void CompressionRoundTripsThroughBothDecompressOverloads()
        {
            // 715 copies of the 14-character phrase make 10010 bytes of highly repetitive input.
            var data = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("repeated text ", 715)));
            var gzip = Compression.Compress(data);
            Assert.Equal(data, Compression.Decompress(gzip));

            // The gzip data sits at offset 3, with 2 spare bytes after it, so the overload must
            // honour both offset and count.
            var framed = new byte[gzip.Length + 5];
            gzip.CopyTo(framed, 3);
            Assert.Equal(data, Compression.Decompress(framed, 3, gzip.Length));
        }

        [Fact]
        public void BigEndianWritesMostSignificantByteFirst()
        {
            // 258 is 0x00000102, so big-endian order gives 0,0,1,2; reading from offset 1 skips
            // the leading 9.
            Assert.Equal(new byte[] { 0, 0, 1, 2 }, BigEndianBitConverter.GetBytes(258));
            Assert.Equal(258, BigEndianBitConverter.ToInt32(new byte[] { 9, 0, 0, 1, 2 }, 1));
        }

        [Fact]
        public void NegativeDecimalSurvivesLittleEndian()
        {
            Assert.Equal(-1234.5678m, LittleEndianBitConverter.ToDecimal(LittleEndianBitConverter.GetBytes(-1234.5678m)));
        }

        [Fact]
        public void OwnIPIsIPv4OrNull()
        {
            var ip = IPHelper.GetOwnIP();
            // Null is accepted for hosts without an IPv4 address.
            Assert.True(ip == null || ip.AddressFamily == AddressFamily.InterNetwork);
        }

        [Fact]
        public void UserNameIsGiven()
        {
            Assert.False(string.IsNullOrEmpty(ComputerAndUserInfo.GetUserName()));
        }
    }
}
