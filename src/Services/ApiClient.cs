/*
 * Sends JSON POST and GET requests to a configured API base address, attaching a bearer access
 * token read from TokenStorage. Before each request, EnsureValidTokenAsync asks AuthService to
 * refresh tokens that are near expiry. The public methods then reload tokens from storage. When
 * the server answers 401, each method calls RefreshTokenAsync once and, on success, resends a
 * rebuilt request with the returned access token. Responses are returned as they are, so callers
 * check status codes themselves.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace X3FTester.Services
{
    public class ApiClient
    {
        private readonly HttpClient _httpClient;
        private readonly AuthService _authService;
        private readonly TokenStorage _tokenStorage;
        private readonly string _baseUrl;

        public ApiClient(Config config, AuthService authService, TokenStorage tokenStorage)
        {
            _httpClient = new HttpClient();
            _authService = authService;
            _tokenStorage = tokenStorage;
            // Trailing slashes are trimmed here and leading slashes are trimmed from each
            // endpoint, so a base ending in "api/" joined with "/items" gives "api/items" with one
            // slash.
            _baseUrl = config.ApiEndpoint.TrimEnd('/');
        }

        public async Task<HttpResponseMessage> PostAsync(string endpoint, object data)
        {
            // Ensure we have valid tokens before making the request
            await EnsureValidTokenAsync();

            // Tokens are loaded after the expiry check, so the request uses whatever storage holds
            // once any refresh has run; null means no tokens are stored.
            var tokens = _tokenStorage.LoadTokens();
            if (tokens == null)
            {
                throw new InvalidOperationException("Not authenticated. Please log in.");
            }

            var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/{endpoint.TrimStart('/')}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
            request.Content = new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request);

            // If unauthorized, try refreshing the token
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // At most one refresh and one retry happen; if the refresh fails, or the retry
                // also returns 401, that response goes back to the caller.
                var refreshResult = await _authService.RefreshTokenAsync();
                // A new request message is built for the retry because HttpClient will not send
                // the same message instance twice; the body is serialized again for it.
                if (refreshResult.Success)
                {
                    // Retry with new token
                    request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/{endpoint.TrimStart('/')}");
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", refreshResult.Tokens.AccessToken);
                    request.Content = new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, "application/json");
                    response = await _httpClient.SendAsync(request);
                }
            }

            return response;
        }

        public async Task<HttpResponseMessage> GetAsync(string endpoint)
        {
            await EnsureValidTokenAsync();

            var tokens = _tokenStorage.LoadTokens();
            if (tokens == null)
            {
                throw new InvalidOperationException("Not authenticated. Please log in.");
            }

            var request = new HttpRequestMessage(HttpMethod.Get, $"{_baseUrl}/{endpoint.TrimStart('/')}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);

            var response = await _httpClient.SendAsync(request);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                var refreshResult = await _authService.RefreshTokenAsync();
                if (refreshResult.Success)
                {
                    request = new HttpRequestMessage(HttpMethod.Get, $"{_baseUrl}/{endpoint.TrimStart('/')}");
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", refreshResult.Tokens.AccessToken);
                    response = await _httpClient.SendAsync(request);
                }
            }

            return response;
        }

        /// <summary>
        /// Returns quietly when nothing is stored so the caller raises the error; a token expiring
        /// four minutes from now is refreshed, one six minutes away is not.
        /// </summary>
        private async Task EnsureValidTokenAsync()
        {
            var tokens = _tokenStorage.LoadTokens();
            if (tokens == null)
            {
                return; // Will be handled in the calling method
            }

            // If token expires within 5 minutes, refresh it
            if (tokens.ExpiresAt <= DateTime.UtcNow.AddMinutes(5))
            {
                await _authService.RefreshTokenAsync();
            }
        }
    }
}
