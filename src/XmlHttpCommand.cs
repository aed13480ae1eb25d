/*
 * Base for HTTP commands whose body is XML. After the query string is read, the request body is
 * deserialized into Args of type T.
 */
using System.Net;
using System.Xml;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.XmlSerialization;
using Brarovo.Framework.Common.XmlSerialization.DeserializationContexts;

namespace Brarovo.Integration
{
    public abstract class XmlHttpCommand<T> : ParametrizedHttpCommand
    {
        protected XmlHttpCommand(HttpListenerContext listenerContext) : base(listenerContext)
        {
            // Парсинг команды содержащейся в теле запроса
            var stream = listenerContext.Request.InputStream;
            // DTDs are refused, so a body that contains one makes the reader throw and the command
            // is not created.
            Args = (T) Serializer.Deserialize(typeof(T),
                new XmlTextReader(stream) { DtdProcessing = DtdProcessing.Prohibit },
                new DeserializationContext(), true);
        }

        public T Args { get; private set; }
    }
}
