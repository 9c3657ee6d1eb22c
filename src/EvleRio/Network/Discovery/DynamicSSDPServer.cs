/*
 * SSDP server whose reply is built per request. The responder gets the incoming message text. If
 * it returns null, GetResponse returns null; otherwise its text is appended to the base response
 * and ended with CR LF.
 */
using System;

namespace EvleRio.Network.Discovery
{
    public class DynamicSSDPServer : SSDPServerBase
    {
        private readonly Func<string, string> responder;

        public DynamicSSDPServer(
            Func<string, string> responder)
            : this(
                  responder,
                  new ServerSettings())
        { }

        public DynamicSSDPServer(
            Func<string, string> responder,
            ServerSettings _settings)
            : base(_settings)
        {
            // Required because GetResponse calls it for every message.
            if (responder == null)
                throw new ArgumentNullException("responder");
            this.responder = responder;
        }

        protected override string GetResponse(string message)
        {
            var extra = responder(message);
            if (extra == null)
                return null;
            // If responder returns "X: 1", the result is the base response followed by "X: 1\r\n".
            return base.GetResponse(message) +
                   extra +
                   '\r' +
                   '\n';
        }
    }
}
