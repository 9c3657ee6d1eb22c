using System;
using System.IO;
using System.IO.Compression;

namespace EvleRio.Network.Helpers
{
    public static class Compression
    {
        #region Data Extraction

        /// <summary>
        /// Gets a range of bytes from a <see cref="byte"/> array.
        /// </summary>
        /// <param name="data">The input array.</param>
        /// <param name="offset">The offset position.</param>
        /// <param name="count">The amount of bytes.</param>
        /// <returns></returns>
        public static byte[] ExtractRange( byte[] data, int offset, int count )
        {
            var bytesOut = new byte[ count ];
            Array.Copy( data, offset, bytesOut, 0, count );
            return bytesOut;
        }

        #endregion

        #region De/Compress

        /// <summary>
        /// Compresses a buffer.
        /// </summary>
        /// <param name="data">The uncompressed payload.</param>
        /// <returns>The compressed payload.</returns>
        public static byte[] Compress( byte[] data )
        {
            // leaveOpen is true so the GZip stream can be disposed first, flushing its footer,
            // before ToArray reads the memory stream.
            using( var memory = new MemoryStream( data.Length ) )
            {
                using( var gzip = new GZipStream( memory, CompressionMode.Compress, true ) )
                {
                    gzip.Write( data, 0, data.Length );
                }
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Decompresses a buffer.
        /// </summary>
        /// <param name="gzip">The compressed payload.</param>
        /// <returns>The decompressed payload.</returns>
        public static byte[] Decompress( byte[] gzip )
        {
            // Reads until Read returns 0; bytes after the first gzip member are ignored.
            using var gzipOut = new GZipStream( new MemoryStream( gzip ), CompressionMode.Decompress );
            var bytesOut = new byte[ 4096 ];

            // Decompress
            using( var outputStream = new MemoryStream() )
            {
                // Read output.
                int cByte = 0;
                do
                {
                    cByte = gzipOut.Read( bytesOut, 0, 4096 );

                    // If bytes are available, write it to the MemoryStream
                    if( cByte > 0 )
                        outputStream.Write( bytesOut, 0, cByte );
                } while( cByte > 0 );

                // Close the GZipStream (and underyling stuff.)
                gzipOut.Close();

                // Return bytes.
                return outputStream.ToArray();
            }
        }

        /// <summary>
        /// Decompresses a buffer.
        /// </summary>
        /// <param name="gzip">The compressed payload.</param>
        /// <returns>The decompressed payload.</returns>
        public static byte[] Decompress( byte[] gzip, int offset, int count )
        {
            int cByte = 0;
            using( var memory = new MemoryStream( gzip, offset, count ) )
            {
                // Only the count bytes from offset are read, and every output byte of the gzip
                // member comes back.
                using( var gzipOut = new GZipStream( memory, CompressionMode.Decompress ) )
                {
                    var bytesOut = new byte[ 4096 ];

                    // Decompress
                    using( var outputStream = new MemoryStream() )
                    {
                        // Read output.
                        cByte = 0;
                        do
                        {
                            cByte = gzipOut.Read( bytesOut, 0, 4096 );

                            // If bytes are available, write it to the MemoryStream
                            if( cByte > 0 )
                                outputStream.Write( bytesOut, 0, cByte );
                        } while( cByte > 0 );

                        // Return bytes.
                        return outputStream.ToArray();
                    }
                }
            }
        }

        #endregion
    }
}
