using System;
using System.Net;

namespace EvleRio.Network.Discovery
{
    /// <summary>
    /// One received reply. Equality and hash use only the USN header, so the same server seen from
    /// different endpoints or times compares equal.
    /// </summary>
    public struct SSDPResponse
    {
        #region Consts

        public const string HEADER_LOCATION = "location";
        public const string HEADER_USN = "usn";

        #endregion

        #region Members

        public string data;
        public EndPoint host;
        public long recvTime;

        #endregion

        #region Methods

        /// <summary>
        ///     Extracts the value of a header key, case insensitive.
        ///     If key does not exist, a null value is returned.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public string ExtractHeader( string name )
        {
            string value = null;
            var headers = data.Split( '\n' );
            // Starts at 1 to skip the status or request line; lines split on LF keep any CR, which
            // Trim removes.
            for( int i = 1; i < headers.Length; i++ )
            {
                // The key must be followed directly by a colon; a space before it does not match.
                if( headers[ i ].StartsWith( name + ":", StringComparison.OrdinalIgnoreCase ) )
                {
                    // Get value.
                    value = headers[ i ].Substring( name.Length + 1 );

                    // Fix whitespace and newlines.
                    value = value.Trim();
                    break;
                }
            }
            return value;
        }

        /// <summary>
        ///     Gets a string describing the response.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return string.Format( "{0} @ {1}", host, ExtractHeader( HEADER_USN ) ?? "<MISSING USN>" );
        }

        public override bool Equals( object obj )
        {
            if( obj is SSDPResponse )
                return this == (SSDPResponse)obj;
            return base.Equals( obj );
        }

        public override int GetHashCode()
        {
            var value = ExtractHeader( HEADER_USN );
            if( value != null )
                return value.GetHashCode();
            // Without a USN all responses compare equal, so they share one hash.
            return 0;
        }

        public static bool operator ==( SSDPResponse a, SSDPResponse b )
        {
            return a.ExtractHeader( HEADER_USN ) == b.ExtractHeader( HEADER_USN );
        }

        public static bool operator !=( SSDPResponse a, SSDPResponse b )
        {
            return !( a == b );
        }

        #endregion
    }
}
