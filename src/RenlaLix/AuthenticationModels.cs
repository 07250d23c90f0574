/*
 * Works out the authentication API base address from an environment variable, then a file beside
 * the executable, then a built-in default, and defines the sign-in request and result records.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.Versioning;

namespace RenlaLix;

public sealed record AuthenticationApiOptions(Uri BaseUri)
{
	public static AuthenticationApiOptions Load()
	{
		string configuredUrl = Environment.GetEnvironmentVariable("EVRAREN_DOWNLOADER_LICENSE_API_URL")!;
		if (string.IsNullOrWhiteSpace(configuredUrl))
		{
			// A variable that is unset or only whitespace falls through to this file, whose
			// contents are trimmed before use.
			string localConfigurationPath = Path.Combine(AppContext.BaseDirectory, "license-api-url.txt");
			if (File.Exists(localConfigurationPath))
			{
				configuredUrl = File.ReadAllText(localConfigurationPath).Trim();
			}
		}

		configuredUrl = string.IsNullOrWhiteSpace(configuredUrl) ? "https://license-api.example" : configuredUrl;
		// Trailing slashes are cut to one so relative endpoint paths resolve beneath the base
		// path; a value that isn't absolute throws here.
		Uri parsed = new(configuredUrl.TrimEnd('/') + "/", UriKind.Absolute);

		// Plain HTTP is accepted only for loopback hosts; any other scheme that is not HTTPS makes
		// loading fail.
		if (parsed.Scheme != Uri.UriSchemeHttps && !parsed.IsLoopback)
		{
			throw new InvalidOperationException("The authentication API requires HTTPS outside localhost.");
		}

		return new AuthenticationApiOptions(parsed);
	}
}

public sealed record AuthenticationRequest(string Email, string Password, bool RememberMe);

/// <summary>
/// SessionToken is set when Ok is true; Message may carry the server's reason either way.
/// </summary>
public sealed record AuthenticationResult(bool Ok, string? SessionToken, string? Message);
