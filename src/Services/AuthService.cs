/*
 * Runs an OAuth authorization-code login with PKCE against the configured Auth0 domain, then
 * refreshes, stores and clears the resulting tokens. LoginAsync creates the verifier, challenge
 * and state and picks a redirect: the custom protocol URI when packaged, a localhost HttpListener
 * otherwise. It then opens the browser and waits up to five minutes for a code whose state
 * matches. The code is sent with the same verifier and redirect URI to the token endpoint, and the
 * ID token is checked against the domain's published signing keys before email and user id are
 * saved through TokenStorage. The verifier, redirect URI, state and listener live in fields
 * between these steps, so one login should run at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using X3FTester.Properties;

namespace X3FTester.Services;

public class AuthService
{
    private readonly Config _config;
    private readonly TokenStorage _tokenStorage;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Non-null only while a localhost login is waiting; WaitForAuthorizationCodeAsync uses this to
    /// choose between listener mode and protocol mode.
    /// </summary>
    private HttpListener? _callbackListener;
    /// <summary>
    /// Kept from LoginAsync until ExchangeCodeForTokensAsync, which must send the same verifier
    /// whose hash went out as the challenge.
    /// </summary>
    private string? _codeVerifier;
    /// <summary>
    /// Sent again at the exchange; it must equal the redirect_uri in the authorize URL.
    /// </summary>
    private string? _currentRedirectUri;
    /// <summary>
    /// Cleared once waiting ends, so a callback arriving later cannot match any state.
    /// </summary>
    private string? _expectedState;

    // Protocol redirect for packaged apps (MSIX) - works without admin rights
    private const string ProtocolCallbackUri = "x3ftester://callback";
    
    // Fallback HTTP listener for non-packaged/development scenarios
    private const int LocalhostCallbackPort = 9876;

    /// <summary>
    /// One HttpClient is made per instance and reused for the token, refresh and signing-key
    /// requests.
    /// </summary>
    public AuthService(Config config, TokenStorage tokenStorage)
    {
        _config = config;
        _tokenStorage = tokenStorage;
        _httpClient = new HttpClient();
    }

    /// <summary>
    /// Gets the current stored tokens.
    /// </summary>
    public StoredTokens? GetCurrentTokens()
    {
        return _tokenStorage.LoadTokens();
    }

    public bool IsAuthenticated()
    {
        return _tokenStorage.HasValidTokens();
    }

    /// <summary>
    /// Any error along the way becomes a failed AuthResult rather than an exception, including a
    /// port already in use, a browser that fails to open, or a token response missing required
    /// fields.
    /// </summary>
    public async Task<AuthResult> LoginAsync()
    {
        try
        {
            // Generate PKCE values and state
            _codeVerifier = GenerateCodeVerifier();
            var codeChallenge = GenerateCodeChallenge(_codeVerifier);
            // 32 random bytes cut to 32 base64url characters; the provider echoes this back and
            // the callback is rejected unless it matches.
            _expectedState = GenerateRandomString(32);

            // Use protocol redirect for packaged apps (works without admin rights)
            // Fall back to HTTP listener for non-packaged/dev scenarios
            if (IsPackagedApp())
            {
                _currentRedirectUri = ProtocolCallbackUri;
                // No need to start HTTP listener - protocol handler receives callback via App
            }
            else
            {
                // HttpListener requires the trailing slash on its prefix, and the same string is
                // sent as redirect_uri, so the two must stay identical.
                _currentRedirectUri = $"http://localhost:{LocalhostCallbackPort}/callback/";
                StartCallbackListener(_currentRedirectUri);
            }

            var authUrl = BuildAuthorizationUrl(codeChallenge, _expectedState, _currentRedirectUri);

            // Open browser
            Process.Start(new ProcessStartInfo
            {
                FileName = authUrl,
                UseShellExecute = true
            });

            // Wait for callback
            var authCode = await WaitForAuthorizationCodeAsync();
            
            // Stopped as soon as waiting ends, before the token request; in protocol mode there is
            // no listener and this does nothing.
            StopCallbackListener();

            // Null covers a timeout, a state mismatch and a callback without a code alike.
            if (string.IsNullOrEmpty(authCode))
            {
                return new AuthResult { Success = false, ErrorMessage = "Authorization was cancelled or timed out." };
            }

            var tokens = await ExchangeCodeForTokensAsync(authCode);
            return tokens;
        }
        catch (Exception ex)
        {
            // A failure before the wait, such as the browser not opening, leaves the listener
            // running and the state set, so both are reset here.
            StopCallbackListener();
            _expectedState = null;
            return new AuthResult { Success = false, ErrorMessage = $"Authentication failed: {ex.Message}" };
        }
    }

    /// <summary>
    /// Resolves to the authorization code, or null on timeout or when the returned state is missing
    /// or differs from _expectedState.
    /// </summary>
    private async Task<string?> WaitForAuthorizationCodeAsync()
    {
        try
        {
            // One five-minute deadline covers the listener wait, the response write and the
            // protocol wait.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            
            if (_callbackListener != null)
            {
                // HTTP listener mode (non-packaged/dev)
                try
                {
                    // GetContextAsync takes no token of its own; WaitAsync gives up at the
                    // deadline with OperationCanceledException, and the caller stops the listener
                    // afterward.
                    var context = await _callbackListener.GetContextAsync().WaitAsync(cts.Token);
                    
                    // Parse query parameters from raw URL
                    var queryParams = HttpUtility.ParseQueryString(context.Request.Url!.Query);
                    var receivedState = queryParams["state"];
                    // Both values must be non-empty and equal; a query with no state parameter
                    // yields no code even if one was sent.
                    var isValidState = !string.IsNullOrEmpty(_expectedState) && 
                                       !string.IsNullOrEmpty(receivedState) && 
                                       receivedState == _expectedState;
                    var authCode = isValidState ? queryParams["code"] : null;

                    // Send response to browser
                    var response = context.Response;
                    // The page shown in the browser reports the result of the state check and is
                    // written before the code is returned.
                    var responseString = authCode != null
                        ? "<html><body style='font-family:system-ui;text-align:center;padding:50px'><h1>Login successful!</h1><p>You can close this window.</p></body></html>"
                        : "<html><body style='font-family:system-ui;text-align:center;padding:50px'><h1>Login failed</h1><p>Please try again.</p></body></html>";
                    
                    var buffer = System.Text.Encoding.UTF8.GetBytes(responseString);
                    response.ContentLength64 = buffer.Length;
                    response.ContentType = "text/html";
                    await response.OutputStream.WriteAsync(buffer, cts.Token);
                    response.Close();

                    return authCode;
                }
                catch (OperationCanceledException)
                {
                    return null;
                }
            }
            else
            {
                // Protocol redirect mode (packaged/MSIX) - use event-based approach
                var tcs = new TaskCompletionSource<string?>();
                
                // Runs on whichever thread raises App.AuthCodeReceived; TrySetResult keeps only
                // the first callback and ignores any repeat.
                Action<string, string> handler = (code, state) =>
                {
                    var isValidState = !string.IsNullOrEmpty(_expectedState) && 
                                       !string.IsNullOrEmpty(state) && 
                                       state == _expectedState;
                    tcs.TrySetResult(isValidState ? code : null);
                };
                
                App.AuthCodeReceived += handler;
                try
                {
                    return await tcs.Task.WaitAsync(cts.Token);
                }
                catch (OperationCanceledException)
                {
                    return null;
                }
                finally
                {
                    // Unsubscribed on every exit path, so a finished or timed-out login leaves no
                    // handler behind.
                    App.AuthCodeReceived -= handler;
                }
            }
        }
        finally
        {
            // Runs after either branch, making each state value single-use.
            _expectedState = null;
        }
    }

    /// <summary>
    /// Relies on _codeVerifier and _currentRedirectUri set by the LoginAsync that obtained
    /// authCode.
    /// </summary>
    private async Task<AuthResult> ExchangeCodeForTokensAsync(string authCode)
    {
        var tokenEndpoint = $"https://{_config.Auth0Domain}/oauth/token";

        var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            { "grant_type", "authorization_code" },
            { "client_id", _config.Auth0ClientId },
            { "code", authCode },
            { "code_verifier", _codeVerifier! },
            { "redirect_uri", _currentRedirectUri! }
        });

        var response = await _httpClient.PostAsync(tokenEndpoint, content);
        var responseContent = await response.Content.ReadAsStringAsync();

        // A non-2xx response returns the response body as the error message and leaves stored
        // tokens untouched.
        if (!response.IsSuccessStatusCode)
        {
            return new AuthResult 
            { 
                Success = false, 
                ErrorMessage = $"Token exchange failed: {responseContent}" 
            };
        }

        var json = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(responseContent);
        
        // access_token and expires_in are required and GetProperty throws if either is absent;
        // refresh_token and id_token are optional and become null.
        var accessToken = json.GetProperty("access_token").GetString()!;
        var refreshToken = json.TryGetProperty("refresh_token", out var rt) ? rt.GetString() : null;
        var idToken = json.TryGetProperty("id_token", out var it) ? it.GetString() : null;
        var expiresIn = json.GetProperty("expires_in").GetInt32();

        // Parse email and user ID from ID token with signature validation
        var (email, userId) = await ParseIdToken(idToken);

        // ExpiresAt comes from the local UTC clock, e.g. expires_in 86400 gives now plus 24 hours;
        // an ID token that fails validation leaves email and user id null, but the tokens are
        // still saved.
        var tokens = new StoredTokens
        {
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            IdToken = idToken,
            ExpiresAt = DateTime.UtcNow.AddSeconds(expiresIn),
            UserEmail = email,
            UserId = userId
        };

        // Saved before returning, so IsAuthenticated and GetCurrentTokens see the new session at
        // once.
        _tokenStorage.SaveTokens(tokens);

        return new AuthResult { Success = true, Tokens = tokens };
    }

    /// <summary>
    /// Trades the stored refresh token for new tokens; a rejected refresh deletes the stored
    /// session, so the user has to go through LoginAsync again.
    /// </summary>
    public async Task<AuthResult> RefreshTokenAsync()
    {
        var currentTokens = _tokenStorage.LoadTokens();
        if (currentTokens == null || string.IsNullOrEmpty(currentTokens.RefreshToken))
        {
            return new AuthResult { Success = false, ErrorMessage = "No refresh token available." };
        }

        var tokenEndpoint = $"https://{_config.Auth0Domain}/oauth/token";

        var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            { "grant_type", "refresh_token" },
            { "client_id", _config.Auth0ClientId },
            { "refresh_token", currentTokens.RefreshToken }
        });

        var response = await _httpClient.PostAsync(tokenEndpoint, content);
        var responseContent = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            _tokenStorage.ClearTokens();
            return new AuthResult 
            { 
                Success = false, 
                ErrorMessage = "Session expired. Please log in again." 
            };
        }

        var json = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(responseContent);
        
        var accessToken = json.GetProperty("access_token").GetString()!;
        // Values the response omits fall back to the stored ones, so when no new refresh token is
        // issued the old one stays in storage.
        var refreshToken = json.TryGetProperty("refresh_token", out var rt) ? rt.GetString() : currentTokens.RefreshToken;
        var idToken = json.TryGetProperty("id_token", out var it) ? it.GetString() : currentTokens.IdToken;
        var expiresIn = json.GetProperty("expires_in").GetInt32();

        // Parse email and user ID from ID token with signature validation
        var (email, userId) = await ParseIdToken(idToken);

        // Email and user id also fall back when the ID token is absent or fails validation, so a
        // refresh never replaces a known identity with null.
        var tokens = new StoredTokens
        {
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            IdToken = idToken,
            ExpiresAt = DateTime.UtcNow.AddSeconds(expiresIn),
            UserEmail = email ?? currentTokens.UserEmail,
            UserId = userId ?? currentTokens.UserId
        };

        _tokenStorage.SaveTokens(tokens);

        return new AuthResult { Success = true, Tokens = tokens };
    }

    /// <summary>
    /// Local tokens are cleared first, so this machine is signed out even if the browser cannot be
    /// opened afterward.
    /// </summary>
    public void Logout()
    {
        _tokenStorage.ClearTokens();

        // Only redirect to Auth0 logout for packaged apps (protocol handler works)
        // For development (HTTP listener), just clear tokens - no redirect needed
        if (!IsPackagedApp())
        {
            // Development mode - just clear local tokens, no Auth0 redirect
            return;
        }

        // Open Auth0 logout URL to invalidate session
        var logoutUrl = $"https://{_config.Auth0Domain}/v2/logout?" +
            $"client_id={_config.Auth0ClientId}&" +
            $"returnTo={Uri.EscapeDataString(ProtocolCallbackUri)}";

        // returnTo is the protocol URI, which is why unpackaged runs return before reaching this.
        Process.Start(new ProcessStartInfo
        {
            FileName = logoutUrl,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// code_challenge and state are base64url, whose characters need no escaping, while redirect
    /// URI, scope and audience are escaped; offline_access in the scope asks for a refresh token.
    /// </summary>
    private string BuildAuthorizationUrl(string codeChallenge, string state, string redirectUri)
    {
        return $"https://{_config.Auth0Domain}/authorize?" +
            $"response_type=code&" +
            $"client_id={_config.Auth0ClientId}&" +
            $"redirect_uri={Uri.EscapeDataString(redirectUri)}&" +
            $"scope={Uri.EscapeDataString("openid profile email offline_access")}&" +
            $"audience={Uri.EscapeDataString(_config.Auth0Audience)}&" +
            $"code_challenge={codeChallenge}&" +
            $"code_challenge_method=S256&" +
            $"state={state}";
    }

    /// <summary>
    /// 64 characters, inside the 43 to 128 range PKCE allows, drawn only from base64url characters,
    /// all of which are valid verifier characters.
    /// </summary>
    private static string GenerateCodeVerifier()
    {
        return GenerateRandomString(64);
    }

    /// <summary>
    /// S256 challenge: SHA-256 of the verifier's ASCII bytes, base64url-encoded; the 32-byte hash
    /// always encodes to 43 characters.
    /// </summary>
    private static string GenerateCodeChallenge(string codeVerifier)
    {
        using var sha256 = SHA256.Create();
        var bytes = System.Text.Encoding.ASCII.GetBytes(codeVerifier);
        var hash = sha256.ComputeHash(bytes);
        return Base64UrlEncode(hash);
    }

    /// <summary>
    /// Encodes length random bytes and cuts to length characters: 32 bytes encode to 44 characters,
    /// 43 after trimming '=', then cut to 32; 64 bytes give 86, cut to 64.
    /// </summary>
    private static string GenerateRandomString(int length)
    {
        var bytes = new byte[length];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        return Base64UrlEncode(bytes)[..length];
    }

    /// <summary>
    /// Switches standard base64 to the URL-safe alphabet and drops padding, e.g. "ab+/==" becomes
    /// "ab-_".
    /// </summary>
    private static string Base64UrlEncode(byte[] bytes)
    {
        return Convert.ToBase64String(bytes)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
    }

    /// <summary>
    /// Returns (null, null) for a missing token, a failed key request, or any validation failure,
    /// because the catch swallows every exception.
    /// </summary>
    private async Task<(string? email, string? userId)> ParseIdToken(string? idToken)
    {
        try
        {
            var email = "";
            var userId = "";
            if (string.IsNullOrEmpty(idToken))
            {
                return (null, null);
            }

            // Fetch Auth0's public keys from JWKS endpoint
            var jwksEndpoint = $"https://{_config.Auth0Domain}/.well-known/jwks.json";
            // The signing keys are fetched again on every call.
            var jwksResponse = await _httpClient.GetAsync(jwksEndpoint);
            if (!jwksResponse.IsSuccessStatusCode)
            {
                return (null, null);
            }

            var jwksJson = await jwksResponse.Content.ReadAsStringAsync();
            var keyStore = new JsonWebKeySet(jwksJson);
            var signingKeys = keyStore.GetSigningKeys();
        
            // Validate token signature, issuer, audience, and expiration
            var tokenHandler = new JwtSecurityTokenHandler();
            // Audience is the client id because an ID token is issued to the client itself; the
            // two-minute skew lets a token pass up to two minutes past its expiry.
            var validationParameters = new TokenValidationParameters
            {
                ValidateIssuerSigningKey = true,
                IssuerSigningKeys = signingKeys,
                RequireSignedTokens = true,
            
                ValidateIssuer = true,
                ValidIssuer = $"https://{_config.Auth0Domain}/",
            
                ValidateAudience = true,
                ValidAudience = _config.Auth0ClientId,
            
                ValidateLifetime = true,
                RequireExpirationTime = true,
                ClockSkew = TimeSpan.FromMinutes(2)  // Allow 2 minute clock drift
            };
            
            // ValidateToken throws on a bad signature, issuer, audience or lifetime, which ends in
            // the catch below.
            var principal = tokenHandler.ValidateToken(idToken, validationParameters, out _);
            

            // Extract email and user ID from validated claims
            email = principal.Claims.FirstOrDefault(c => 
                c.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")?.Value
                ?? principal.Claims.FirstOrDefault(c => c.Type == "email")?.Value
                ?? principal.Claims.FirstOrDefault(c => c.Type == "name")?.Value
                ?? principal.Claims.FirstOrDefault(c => c.Type == "preferred_username")?.Value
                ?? principal.Claims.FirstOrDefault(c => c.Type == "nickname")?.Value;

            // JwtSecurityTokenHandler by default maps short claim names such as email and sub to
            // the long schema URIs, so each lookup tries the long form before the raw name; the
            // email falls back to name, preferred_username and nickname, so it may not be an
            // address.
            userId = principal.Claims.FirstOrDefault(c => 
                    c.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value
                ?? principal.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

            return (email, userId);
        }
        catch
        {
            // If validation fails, return null values
            return (null, null);
        }
    }
    
    /// <summary>
    /// Detect if running as MSIX-packaged app vs unpackaged (development).
    /// Returns true for packaged apps, which can use protocol redirect.
    /// Returns false for unpackaged (e.g., running from VS), which needs HTTP listener.
    /// </summary>
    private static bool IsPackagedApp()
    {
        try
        {
            // For WinUI 3, check if we have package identity
            // Packaged app: Package.Current succeeds
            // Unpackaged app: throws InvalidOperationException or returns null
            return Windows.ApplicationModel.Package.Current != null;
        }
        catch
        {
            // If we can't determine, treat as unpackaged
            return false;
        }
    }

    /// <summary>
    /// Start throws if port 9876 is already taken, and LoginAsync turns that into a failed result.
    /// </summary>
    private void StartCallbackListener(string redirectUri)
    {
        _callbackListener = new HttpListener();
        _callbackListener.Prefixes.Add(redirectUri);
        _callbackListener.Start();
    }

    /// <summary>
    /// Does nothing without a listener, so LoginAsync may call it after the wait and again in its
    /// catch; nulling the field switches the next wait to protocol mode unless a new listener is
    /// started.
    /// </summary>
    private void StopCallbackListener()
    {
        if (_callbackListener != null)
        {
            try
            {
                _callbackListener.Stop();
                _callbackListener.Close();
            }
            catch
            {
                // Ignore stop errors
            }
            _callbackListener = null;
        }
    }
}
