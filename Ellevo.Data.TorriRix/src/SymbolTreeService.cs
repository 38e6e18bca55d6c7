using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using QuadeRex;
using QuadeRex.Authentication;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Client of the symbol tree service (HTTP, JSON): the folders and symbols of a tree branch, and the time a branch
    /// last changed. Requests: GET {address}SymbolTree/GetTreeItems?id=&amp;category=&amp;depth=&amp;includeSymbols=&amp;curveType=
    /// (a JSON array of tree items) and GET {address}SymbolTree/GetTreeStatus?id= (an object with "dateUpdated"), with
    /// the environment and impersonated login as further parameters; at most as many at once as the semaphore lets through.
    /// </summary>
    internal sealed class SymbolTreeService
    {
        /// <summary>
        /// The sub-category of the folder under which the user-defined formulas of a tree hang.
        /// </summary>
        public const string UserDefinedSubtreeRootIdentifier = "UserDefined";

        private static readonly HttpClient __client = new HttpClient();
        private static readonly JsonSerializerOptions __jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        private readonly AsyncSemaphore _semaphore;
        private readonly AuthData _authData;
        private readonly string _impersonatedAs;
        private readonly string _address;
        private readonly string _environmentId;

        public SymbolTreeService(AsyncSemaphore semaphore, AuthData authData, string impersonatedAs, string address, string environmentId,
            IReadOnlyList<Uri> baseUris, string defaultAddress)
        {
            _semaphore = semaphore ?? throw new ArgumentNullException(nameof(semaphore));
            _authData = authData;
            _impersonatedAs = impersonatedAs;
            _environmentId = environmentId;
            var root = address ?? baseUris?.FirstOrDefault()?.ToString() ?? defaultAddress;
            _address = root == null || root.EndsWith("/") ? root : root + "/";
        }

        public async Task<TreeItemsResponse> GetTreeItems(string id = null, string category = null, int depth = 1, bool includeSymbols = false, CurveType curveType = CurveType.None)
        {
            var query = new List<(string, string)> { ("id", id), ("category", category), ("depth", depth.ToString()),
                ("includeSymbols", includeSymbols ? "true" : "false"), ("curveType", curveType == CurveType.None ? null : curveType.ToString()) };
            var (json, error) = await SendAsync("GetTreeItems", query).ConfigureAwait(false);
            if (error != null)
                return new TreeItemsResponse(error);
            try
            {
                var items = JsonSerializer.Deserialize<TreeItem[]>(json, __jsonOptions);
                return new TreeItemsResponse(items, items?.Select(item => item.DateUpdated).Max());
            }
            catch (JsonException e)
            {
                return new TreeItemsResponse("Invalid symbol tree response: " + e.Message);
            }
        }

        public async Task<TreeItemsResponse> GetTreeStatus(Suid id)
        {
            var (json, error) = await SendAsync("GetTreeStatus", new List<(string, string)> { ("id", (string)id) }).ConfigureAwait(false);
            if (error != null)
                return new TreeItemsResponse(error);
            try
            {
                using var document = JsonDocument.Parse(json);
                DateTime? dateUpdated = document.RootElement.TryGetProperty("dateUpdated", out var value) && value.ValueKind == JsonValueKind.String
                    ? value.GetDateTime() : (DateTime?)null;
                return new TreeItemsResponse(null, dateUpdated);
            }
            catch (Exception e) when (e is JsonException || e is FormatException)
            {
                return new TreeItemsResponse("Invalid symbol tree status: " + e.Message);
            }
        }

        private async Task<(string Json, string Error)> SendAsync(string command, List<(string Name, string Value)> parameters)
        {
            if (_address == null)
                return (null, "No symbol tree service address.");
            parameters.Add(("environment", _environmentId));
            parameters.Add(("impersonatedLogin", _impersonatedAs));
            var url = new StringBuilder(_address).Append("SymbolTree/").Append(command);
            var separator = '?';
            foreach (var (name, value) in parameters.Where(p => !string.IsNullOrEmpty(p.Value)))
            {
                url.Append(separator).Append(name).Append('=').Append(Uri.EscapeDataString(value));
                separator = '&';
            }

            await _semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url.ToString());
                request.Headers.Authorization = MakeAuthorization(_authData);
                using var response = await __client.SendAsync(request).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return response.IsSuccessStatusCode ? (body, null) : (null, $"{(int)response.StatusCode} {response.ReasonPhrase}");
            }
            catch (HttpRequestException e)
            {
                return (null, e.Message);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        private static AuthenticationHeaderValue MakeAuthorization(AuthData authData)
        {
            switch (authData)
            {
                case BearerToken token:
                    return new AuthenticationHeaderValue("Bearer", token.GetUnsecureTokenString());
                case SecureCredentials credentials:
                    using (var password = credentials.GetPassword())
                    {
                        var text = credentials.Username + ":" + new System.Net.NetworkCredential(string.Empty, password).Password;
                        return new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(text)));
                    }
                default:
                    return null;
            }
        }
    }
}
