/*
 * Gives controllers one dictionary of request fields, taken first from the query string and then
 * from the body. A body field overwrites a query field of the same name, whatever the case of
 * either. The body is read to the end, so nothing is left for a later read of the input stream.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObdeNix.WebServer.Core.Controlllers
{
    public class BaseController
    {
        /// <summary>
        /// The query-string parameters and the fields of the body (a JSON object or a form), keys ignoring case
        /// </summary>
        protected Dictionary<string, string> GetRequestData(HttpListenerContext context)
        {
            var reval = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            AddFields(reval, context.Request.QueryString);

            string body;

            using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
            {
                body = reader.ReadToEnd().Trim();
            }

            // A body that starts with a brace is parsed as a JSON object, and malformed JSON
            // throws. Any other non-empty body is parsed as URL-encoded form fields.
            if (body.StartsWith("{"))
            {
                foreach (var property in JObject.Parse(body).Properties())
                {
                    // String values are kept as they are, and other values keep their compact JSON
                    // text, so 5 becomes "5", true becomes "true" and a nested object becomes its
                    // JSON.
                    reval[property.Name] = property.Value.Type == JTokenType.String ? (string)property.Value : property.Value.ToString(Formatting.None);
                }
            }
            else if (body.Length > 0)
            {
                AddFields(reval, HttpUtility.ParseQueryString(body));
            }

            return reval;
        }

        private static void AddFields(Dictionary<string, string> data, NameValueCollection fields)
        {
            foreach (var key in fields.AllKeys)
            {
                // An entry without a name, such as a bare "flag" in a query string, has a null key
                // and is skipped.
                if (key != null)
                {
                    data[key] = fields[key];
                }
            }
        }
    }
}
