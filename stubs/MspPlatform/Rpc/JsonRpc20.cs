// Replacement of the maker's JSON-RPC 2.0 contract (MspPlatform.Contracts.Rpc): request, response
// and error messages that serialise with Newtonsoft.Json.
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MspPlatform.Contracts.Rpc
{
    /// <summary>
    /// The host's side of the plug-in: one JSON-RPC request in, its reply out.
    /// </summary>
    public interface IRpcServerApiWrapper
    {
        string Execute(string request);
        void Stop();
    }

    public class JsonRpc20Request
    {
        public JsonRpc20Request()
        {
        }

        public JsonRpc20Request(string method, object parameters)
        {
            Method = method;
            Params = parameters;
        }

        [JsonProperty("jsonrpc")]
        public string JsonRpc { get; set; } = "2.0";

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("method")]
        public string Method { get; set; }

        [JsonProperty("params")]
        public object Params { get; set; }

        /// <summary>
        /// The params as keys and values: an array of "key=value" strings (a string without "="
        /// gives a key with an empty value), or an object's properties. No params give an empty
        /// dictionary; a later key overwrites an earlier one.
        /// </summary>
        public Dictionary<string, string> GetParams()
        {
            var result = new Dictionary<string, string>();
            var token = Params == null ? null : Params as JToken ?? JToken.FromObject(Params);
            if (token is JArray array)
            {
                foreach (var item in array)
                {
                    var text = item.Type == JTokenType.String ? (string)item : item.ToString(Formatting.None);
                    var separator = text.IndexOf('=');
                    if (separator < 0)
                    {
                        result[text] = string.Empty;
                    }
                    else
                    {
                        result[text.Substring(0, separator)] = text.Substring(separator + 1);
                    }
                }
            }
            else if (token is JObject obj)
            {
                foreach (var property in obj.Properties())
                {
                    var value = property.Value;
                    result[property.Name] = value.Type == JTokenType.String || value.Type == JTokenType.Null
                        ? (string)value
                        : value.ToString(Formatting.None);
                }
            }
            return result;
        }
    }

    public class JsonRpc20Response
    {
        public JsonRpc20Response(string id, object result)
        {
            Id = id;
            Result = result;
        }

        public JsonRpc20Response(string id, JsonRpc20Error error)
        {
            Id = id;
            Error = error;
        }

        [JsonProperty("jsonrpc", Order = 0)]
        public string JsonRpc { get; set; } = "2.0";

        [JsonProperty("id", Order = 1)]
        public string Id { get; set; }

        [JsonProperty("result", Order = 2)]
        public object Result { get; set; }

        [JsonProperty("error", Order = 3)]
        public JsonRpc20Error Error { get; set; }

        /// <summary>
        /// A reply carries a result or an error, never both.
        /// </summary>
        public bool ShouldSerializeResult() => Error == null;

        public bool ShouldSerializeError() => Error != null;
    }

    public class JsonRpc20Error
    {
        [JsonConstructor]
        public JsonRpc20Error(JsonRpc20ErrorCode code, string message, object data)
        {
            Code = code;
            Message = message;
            Data = data;
        }

        [JsonProperty("code")]
        public JsonRpc20ErrorCode Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("data", NullValueHandling = NullValueHandling.Ignore)]
        public object Data { get; set; }
    }

    /// <summary>
    /// The error codes of JSON-RPC 2.0.
    /// </summary>
    public enum JsonRpc20ErrorCode
    {
        MethodNotFound = -32601,
        InvalidParams = -32602,
        ServerError = -32000
    }
}
