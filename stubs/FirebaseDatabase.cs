// Replacement for the FirebaseDatabase.net package, which the registry here does not serve.
// Written from this program's calls only: it reads and patches a Firebase Realtime Database
// through its REST protocol (GET and PATCH on <databaseUrl>/<path>.json?auth=<token>).
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Firebase.Database.Query;
using Newtonsoft.Json;

namespace Firebase.Database
{
    public class FirebaseOptions
    {
        public Func<Task<string>> AuthTokenAsyncFactory { get; set; }
    }

    public class FirebaseClient
    {
        internal static readonly HttpClient Http = new HttpClient();
        internal readonly string DatabaseUrl;
        internal readonly FirebaseOptions Options;

        public FirebaseClient(string databaseUrl, FirebaseOptions options)
        {
            DatabaseUrl = databaseUrl.TrimEnd('/');
            Options = options;
        }

        public ChildQuery Child(string resourceName) => new ChildQuery(this, resourceName);
    }
}

namespace Firebase.Database.Query
{
    public class ChildQuery
    {
        private readonly FirebaseClient _client;
        private readonly string _path;

        internal ChildQuery(FirebaseClient client, string path)
        {
            _client = client;
            _path = path;
        }

        public ChildQuery Child(string resourceName) => new ChildQuery(_client, _path + "/" + resourceName);

        /// <summary>Reads the value at this path; a JSON null reads as default(T).</summary>
        public async Task<T> OnceSingleAsync<T>()
        {
            string json = await SendAsync(HttpMethod.Get, null);
            return json.Trim() == "null" ? default : JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>Writes only the given keys at this path and leaves the others in place.</summary>
        public Task PatchAsync<T>(T obj) => SendAsync(HttpMethod.Patch, JsonConvert.SerializeObject(obj));

        private async Task<string> SendAsync(HttpMethod method, string body)
        {
            string token = await _client.Options.AuthTokenAsyncFactory();
            using var request = new HttpRequestMessage(method, $"{_client.DatabaseUrl}/{_path}.json?auth={Uri.EscapeDataString(token ?? "")}");
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }
            using var response = await FirebaseClient.Http.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"Firebase {method} /{_path} failed ({(int)response.StatusCode}): {text}");
            }
            return text;
        }
    }
}
