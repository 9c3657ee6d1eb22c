/*
 * Answers each M-SEARCH with the base reply followed by a fixed text block given at construction.
 */
using System;

namespace EvleRio.Network.Discovery
{
    public class StaticSSDPServer
        : SSDPServerBase
    {
        #region Members

        string response;

        #endregion

        #region Constructors

        public StaticSSDPServer( string data )
            : this( data, new ServerSettings() )
        {
        }

        public StaticSSDPServer( string data, ServerSettings _settings )
            : base( _settings )
        {
            if( data == null )
                throw new ArgumentNullException( "data" );
            response = data;
        }

        #endregion

        #region Methods

        protected override string GetResponse( string message )
        {
            // Example: data "LOCATION:x" gives the base headers, then "LOCATION:x\r\n".
            return base.GetResponse( message ) + response + "\r\n";
        }

        #endregion
    }
}
