/*
 * Sends JSON requests over HTTP and parses the response body back into a JSON object. Each call
 * builds and disposes its own HttpClient, adds a bearer token when one is given, and returns null
 * for an empty body.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace CYTEVIO {

    public class QXHttpClient
    {
        public static async Task<JsonObject?> PostAsync(string url, JsonObject jsonPostData, string token)
        {
            var data = jsonPostData.ToString();
            using HttpClient httpClient = new HttpClient();
            // An empty or null token sends the request with no Authorization header.
            if(!string.IsNullOrEmpty(token))
            {
                httpClient.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }    

            using var response = await httpClient.PostAsync(
                url, new StringContent(data, Encoding.UTF8, "application/json"));

            var postResponse = await response.Content.ReadAsStringAsync();
            // The status code is not inspected. A body that is not JSON makes Parse throw, and a
            // JSON array makes the cast throw.
            return string.IsNullOrEmpty(postResponse) ? null : (JsonObject?)JsonNode.Parse(postResponse);
        }

        public static async Task<JsonObject?> GetAsync(string url, string token)
        {
            using HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            if(!string.IsNullOrEmpty(token))
            {
                client.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }    
         
            // ResponseHeadersRead returns once the headers arrive, and the next line then reads
            // the whole body.
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            var postResponse = await response.Content.ReadAsStringAsync();
            return string.IsNullOrEmpty(postResponse) ? null : (JsonObject?)JsonNode.Parse(postResponse);
        }
    }
}
