/*
 * Thin layer over IAuthenticationService. Validate checks sign-in input locally, and the other
 * methods pass requests straight to the service. LaunchTokenResult carries the outcome of a
 * launch-token request.
 */
using System.Net.Mail;

namespace RenlaLix;

public sealed class LaunchTokenResult
{
    public bool Ok { get; }
    public string? Token { get; }
    public int? ExpiresIn { get; }
    public string? Message { get; }

    public LaunchTokenResult(bool ok, string? token = null, int? expiresIn = null, string? message = null)
    {
        Ok = ok;
        Token = token;
        ExpiresIn = expiresIn;
        Message = message;
    }
}

public sealed class LoginController
{
    private readonly IAuthenticationService authenticationService;

    public LoginController(IAuthenticationService authenticationService)
    {
        this.authenticationService = authenticationService;
    }

    /// <summary>
    /// Returns null when the input is acceptable, otherwise a message for the user; a
    /// whitespace-only password passes, since only an empty one is rejected.
    /// </summary>
    public static string? Validate(string email, string password)
    {
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
        {
            return "Email address and password are required.";
        }

        if (!MailAddress.TryCreate(email, out var parsed) || !string.Equals(parsed.Address, email, StringComparison.OrdinalIgnoreCase))
        {
            return "Enter a valid email address.";
        }

        return null;
    }

    public Task<AuthenticationResult> AuthenticateAsync(string email, string password, bool rememberMe, CancellationToken cancellationToken = default)
    {
        // Only the email is trimmed; the password is passed on as entered.
        return authenticationService.AuthenticateAsync(new AuthenticationRequest(email.Trim(), password, rememberMe), cancellationToken);
    }

    public Task<AuthenticationResult> ValidateSessionAsync(string sessionToken, CancellationToken cancellationToken = default)
    {
        return authenticationService.ValidateAsync(sessionToken, cancellationToken);
    }

    public Task<LaunchTokenResult> CreateLaunchTokenAsync(string sessionToken, CancellationToken cancellationToken = default)
    {
        return authenticationService.CreateLaunchTokenAsync(sessionToken, cancellationToken);
    }
}
