// Stand-in for the maker's SDK JSON helpers (Foundation.Common.Text.Json): event properties read from a JSON body.
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Foundation.Common.Text.Json
{
    public static class JsonExtensions
    {
        /// <summary>The members of a JSON object by name; an empty or missing body gives no properties.</summary>
        public static IDictionary<string, object> GetProperties(this string json)
            => string.IsNullOrWhiteSpace(json)
                ? new Dictionary<string, object>()
                : new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();
    }
}
