using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Launcher.Implement.JsonData;
using Launcher.Implement.Log;
using Newtonsoft.Json;

namespace Launcher.Networking
{
    /// <summary>
    /// A request to the update API. Path is where it goes below the API's base.
    /// </summary>
    public abstract class ApiRequest
    {
        [JsonIgnore]
        public abstract string Path { get; }
    }

    public static class Api
    {
        /// <summary>
        /// POSTs the request as JSON to the API base and the request's path; false on any failure.
        /// </summary>
        public static bool Post<T>(ApiRequest request, out T response)
        {
            return Post(request, Domains.Api + request.Path, out response);
        }

        public static bool Post<T>(ApiRequest request, string url, out T response)
        {
            response = default(T);
            try
            {
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    return JsonDataUtils.TryDeserialize(client.UploadString(url, JsonConvert.SerializeObject(request)), out response);
                }
            }
            catch (Exception e)
            {
                Logger.LogError("api failed. " + url + " " + e.Message);
                return false;
            }
        }

        public static async Task<string> GetTextAsync(string url)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                return await client.DownloadStringTaskAsync(url);
            }
        }
    }
}
