using System.Collections.Generic;
using System.Net;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.XmlSerialization;

namespace Brarovo.Integration
{
    /// <summary>
    /// Copies the query string into a dictionary at construction.
    /// </summary>
    public abstract class ParametrizedHttpCommand : BaseHttpCommand
    {
        private readonly Dictionary<string, string> httpParams = new Dictionary<string, string>();

        protected ParametrizedHttpCommand(HttpListenerContext listenerContext) : base(listenerContext)
        {
            var queryString = listenerContext.Request.QueryString;
            if (queryString == null)
                return;
            foreach (string key in queryString.AllKeys)
            {
                // Add throws on a repeated key; a null key from a parameter without a name also
                // throws.
                httpParams.Add(key, queryString[key]);
            }

        }

        protected IDictionary<string, string> HttpParams { get { return httpParams; } }
    }
}
