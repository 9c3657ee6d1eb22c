/*
 * Converts 32-bit integers to and from big-endian byte order, whatever the host's order.
 */
using System;

namespace EvleRio.Network.Helpers
{
    public static class BigEndianBitConverter
    {
        #region Methods

        public static byte[] GetBytes( int i )
        {
            var bytes = BitConverter.GetBytes( i );
            if( BitConverter.IsLittleEndian ) Array.Reverse( bytes );
            return bytes;
        }

        /// <summary>
        /// Reads four bytes from startIndex, most significant first; example: 00 00 01 02 becomes
        /// 258. On little-endian hosts the bytes are copied reversed so that BitConverter reads
        /// them natively.
        /// </summary>
        public static int ToInt32( byte[] value, int startIndex = 0 )
        {
            if( BitConverter.IsLittleEndian )
            {
                var bytesBE = new byte[ 4 ];

                for( int i = startIndex; i < startIndex + 4; i++ )
                    bytesBE[ 3 - ( i - startIndex ) ] = value[ i ];

                return BitConverter.ToInt32( bytesBE, 0 );
            }
            return BitConverter.ToInt32( value, startIndex );
        }

        #endregion
    }
}
