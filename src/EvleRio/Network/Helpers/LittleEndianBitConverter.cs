/*
 * Converts numbers and chars to and from little-endian bytes, whatever the host's byte order. On
 * little-endian hosts BitConverter already matches, so each method reverses bytes only on
 * big-endian hosts.
 */
using System;

namespace EvleRio.Network.Helpers
{
    public static class LittleEndianBitConverter
    {
        #region Methods

        public static byte[] GetBytes( ulong i )
        {
            var bytes = BitConverter.GetBytes( i );
            if( !BitConverter.IsLittleEndian ) Array.Reverse( bytes );
            return bytes;
        }

        public static byte[] GetBytes( long i )
        {
            var bytes = BitConverter.GetBytes( i );
            if( !BitConverter.IsLittleEndian ) Array.Reverse( bytes );
            return bytes;
        }

        public static byte[] GetBytes( float i )
        {
            var bytes = BitConverter.GetBytes( i );
            if( !BitConverter.IsLittleEndian ) Array.Reverse( bytes );
            return bytes;
        }

        public static byte[] GetBytes( double i )
        {
            var bytes = BitConverter.GetBytes( i );
            if( !BitConverter.IsLittleEndian ) Array.Reverse( bytes );
            return bytes;
        }

        public static byte[] GetBytes( decimal val )
        {
            // decimal.GetBits yields four ints (the low, middle and high parts of the 96-bit
            // integer, then sign and scale), and each is written as four little-endian bytes;
            // example: 1m becomes 01 followed by fifteen zero bytes.
            var bits = decimal.GetBits( val );
            var bytes = new byte[ 16 ];

            for( int i = 0; i < bits.Length; i++ )
            {
                var bitBytes = GetBytes( bits[ i ] );
                for( int j = 0; j < bitBytes.Length; j++ )
                    bytes[ ( i * 4 ) + j ] = bitBytes[ j ];
            }
            return bytes;
        }

        public static byte[] GetBytes( int i )
        {
            var bytes = BitConverter.GetBytes( i );
            if( !BitConverter.IsLittleEndian ) Array.Reverse( bytes );
            return bytes;
        }

        /// <summary>
        /// Writes the UTF-16 code unit as two bytes, low byte first.
        /// </summary>
        public static byte[] GetBytes( char i )
        {
            var bytes = BitConverter.GetBytes( i );
            if( !BitConverter.IsLittleEndian ) Array.Reverse( bytes );
            return bytes;
        }

        /// <summary>
        /// Needs four bytes from startIndex; example: 02 01 00 00 reads as 258 on any host. On
        /// big-endian hosts the bytes are first reversed into a scratch array.
        /// </summary>
        public static int ToInt32( byte[] value, int startIndex = 0 )
        {
            if( !BitConverter.IsLittleEndian )
            {
                var bytesBE = new byte[ 4 ];

                for( int i = startIndex; i < startIndex + 4; i++ )
                    bytesBE[ 3 - ( i - startIndex ) ] = value[ i ];

                return BitConverter.ToInt32( bytesBE, 0 );
            }
            return BitConverter.ToInt32( value, startIndex );
        }

        public static float ToSingle( byte[] value, int startIndex = 0 )
        {
            if( !BitConverter.IsLittleEndian )
            {
                var bytesBE = new byte[ 4 ];

                for( int i = startIndex; i < startIndex + 4; i++ )
                    bytesBE[ 3 - ( i - startIndex ) ] = value[ i ];

                return BitConverter.ToSingle( bytesBE, 0 );
            }
            return BitConverter.ToSingle( value, startIndex );
        }

        /// <summary>
        /// Same scheme as ToInt32, over eight bytes.
        /// </summary>
        public static double ToDouble( byte[] value, int startIndex = 0 )
        {
            if( !BitConverter.IsLittleEndian )
            {
                var bytesBE = new byte[ 8 ];

                for( int i = startIndex; i < startIndex + 8; i++ )
                    bytesBE[ 7 - ( i - startIndex ) ] = value[ i ];

                return BitConverter.ToDouble( bytesBE, 0 );
            }
            return BitConverter.ToDouble( value, startIndex );
        }

        /// <summary>
        /// Reverses GetBytes(decimal) by reading four ints at 4-byte steps over 16 bytes; the
        /// Decimal constructor throws if the fourth int is not a valid sign-and-scale value.
        /// </summary>
        public static decimal ToDecimal( byte[] value, int startIndex = 0 )
        {
            var b0 = ToInt32( value, startIndex );
            var b1 = ToInt32( value, startIndex + 4 );
            var b2 = ToInt32( value, startIndex + 8 );
            var b3 = ToInt32( value, startIndex + 12 );
            return new Decimal( new int[] { b0, b1, b2, b3 } );
        }

        /// <summary>
        /// Reads two bytes as a char.
        /// </summary>
        public static char ToChar( byte[] value, int startIndex = 0 )
        {
            // Reads two bytes, low byte first; example: 41 00 gives 'A'.
            if( !BitConverter.IsLittleEndian )
            {
                var bytesBE = new byte[ 2 ];

                for( int i = startIndex; i < startIndex + 2; i++ )
                    bytesBE[ 1 - ( i - startIndex ) ] = value[ i ];

                return BitConverter.ToChar( bytesBE, 0 );
            }
            return BitConverter.ToChar( value, startIndex );
        }

        #endregion
    }
}
