/*
 * Puts the three licence calls (sign-in, session check and launch-token request) behind one
 * interface, each a JSON POST through one private helper. The helper maps every reply onto a
 * single answer type, which each public method turns into the result its caller expects. A
 * non-success status becomes Ok false with a fallback message carrying the numeric code. A network
 * failure or a timeout becomes a plain not-Ok answer. A cancellation requested through the
 * caller's token is not caught and still surfaces as an exception.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace RenlaLix;

public interface IAuthenticationService
{
    Task<AuthenticationResult> AuthenticateAsync(AuthenticationRequest request, CancellationToken cancellationToken);

    Task<AuthenticationResult> ValidateAsync(string sessionToken, CancellationToken cancellationToken);

    Task<LaunchTokenResult> CreateLaunchTokenAsync(string sessionToken, CancellationToken cancellationToken);
}

/// <summary>
/// Client of the licence API at AuthenticationApiOptions.BaseUri: each call posts JSON and reads
/// JSON back. A refusal keeps the server's message; an unreachable server gives a result that is
/// not Ok rather than an exception.
/// </summary>
public sealed class HttpAuthenticationService : IAuthenticationService
{
    /// <summary>
    /// Web defaults read camelCase names case-insensitively, so "ok", "sessionToken", "token",
    /// "expiresIn" and "message" fill the matching ApiAnswer properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient httpClient;

    public HttpAuthenticationService(AuthenticationApiOptions options)
    {
        // When these 30 seconds run out, HttpClient throws TaskCanceledException while the
        // caller's token is not cancelled, and PostAsync's filter turns that into the
        // unreachable-server message.
        httpClient = new HttpClient { BaseAddress = options.BaseUri, Timeout = TimeSpan.FromSeconds(30) };
    }

    public async Task<AuthenticationResult> AuthenticateAsync(AuthenticationRequest request, CancellationToken cancellationToken)
    {
        var answer = await PostAsync("auth/login", request, cancellationToken);
        return new AuthenticationResult(answer.Ok, answer.SessionToken, answer.Message);
    }

    public async Task<AuthenticationResult> ValidateAsync(string sessionToken, CancellationToken cancellationToken)
    {
        var answer = await PostAsync("auth/validate", new { sessionToken }, cancellationToken);
        // A validation reply may omit the token, and the token that was sent is kept, so an Ok
        // reply without a new token still hands the caller a usable session.
        return new AuthenticationResult(answer.Ok, answer.SessionToken ?? sessionToken, answer.Message);
    }

    public async Task<LaunchTokenResult> CreateLaunchTokenAsync(string sessionToken, CancellationToken cancellationToken)
    {
        var answer = await PostAsync("auth/launch-token", new { sessionToken }, cancellationToken);
        return new LaunchTokenResult(answer.Ok, answer.Token, answer.ExpiresIn, answer.Message);
    }

    private async Task<ApiAnswer> PostAsync(string path, object body, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await httpClient.PostAsJsonAsync(path, body, JsonOptions, cancellationToken);
            ApiAnswer answer;
            try
            {
                // A body that is the JSON literal null, or a body that is not JSON at all, gives a
                // blank answer: Ok false and every field null.
                answer = await response.Content.ReadFromJsonAsync<ApiAnswer>(JsonOptions, cancellationToken) ?? new ApiAnswer();
            }
            catch (JsonException)
            {
                answer = new ApiAnswer();
            }

            // The status is checked after parsing so a refusal keeps the server's own message. A
            // 401 with {"ok":false,"message":"..."} keeps that text, while a 503 with an HTML page
            // parses to a blank answer and gets "...refused the request (503).".
            if (!response.IsSuccessStatusCode)
            {
                // This overrides the body's flag, so a 500 whose body says ok true still counts as
                // a failure.
                answer.Ok = false;
                answer.Message ??= $"The licence server refused the request ({(int)response.StatusCode}).";
            }

            return answer;
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // The filter sends HttpRequestException and timeouts here. A cancellation the caller
            // asked for is not matched and propagates. Ok stays false by default.
            return new ApiAnswer { Message = "The licence server could not be reached: " + ex.Message };
        }
    }

    /// <summary>
    /// Holds the fields of all three replies at once. Each public method copies only the ones its
    /// result needs, and any field the server leaves out stays null.
    /// </summary>
    private sealed class ApiAnswer
    {
        public bool Ok { get; set; }
        public string? SessionToken { get; set; }
        public string? Token { get; set; }
        public int? ExpiresIn { get; set; }
        public string? Message { get; set; }
    }
}
