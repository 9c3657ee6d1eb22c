using Newtonsoft.Json;

namespace EvleRio.Serialization
{
    public static class JSON
    {
        /// <summary>
        /// The object as JSON text, indented or on one line.
        /// </summary>
        public static string Serialize( object value, bool indented )
        {
            return JsonConvert.SerializeObject( value, indented ? Formatting.Indented : Formatting.None );
        }
    }
}
