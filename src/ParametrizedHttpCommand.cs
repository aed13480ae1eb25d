/*
 * Base for HTTP commands. It copies the request's query string parameters into a name-to-value
 * dictionary once, at construction, for subclasses to read.
 */
using System.Collections.Generic;
using System.Net;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.XmlSerialization;

namespace Brarovo.Integration
{
    public abstract class ParametrizedHttpCommand : BaseHttpCommand
    {
        private readonly Dictionary<string, string> httpParams = new Dictionary<string, string>();

        protected ParametrizedHttpCommand(HttpListenerContext listenerContext) : base(listenerContext)
        {
            var queryString = listenerContext.Request.QueryString;
            if (queryString == null)
                return;
            // AllKeys lists each name once. A name repeated in the query comes back as its values
            // joined with commas, so ?a=1&a=2 gives "1,2".
            foreach (string key in queryString.AllKeys)
            {
                // A parameter without a name has a null key, which the dictionary cannot hold: it is
                // skipped.
                if (key != null)
                    httpParams.Add(key, queryString[key]);
            }

        }

        protected IDictionary<string, string> HttpParams { get { return httpParams; } }
    }
}
