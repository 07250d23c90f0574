/*
 * Tests the login rules, where the licence API options come from, and how
 * HttpAuthenticationService reports failures. Validate returns null for valid input or a message
 * otherwise. AuthenticationApiOptions.Load takes the environment variable before a file beside the
 * assembly and refuses plain http unless the host is loopback. A refusal from the stub LicenseApi
 * and a connection failure both come back as result objects with messages, not exceptions.
 */
using RenlaLix;
using Stubs;
using Xunit;

public class LoginTests
{
    private const string Variable = "EVRAREN_DOWNLOADER_LICENSE_API_URL";

    /// <summary>
    /// The address must be bare: the display-name form and a leading space are refused, while a
    /// whitespace-only password counts as present.
    /// </summary>
    [Theory]
    [InlineData("", "secret", "Email address and password are required.")]
    [InlineData("ann@example.com", "", "Email address and password are required.")]
    [InlineData("not an address", "secret", "Enter a valid email address.")]
    [InlineData("Ann <ann@example.com>", "secret", "Enter a valid email address.")]
    [InlineData(" ann@example.com", "secret", "Enter a valid email address.")]
    [InlineData("ann@example.com", "   ", null)]
    public void ValidateRules(string email, string password, string? expected)
    {
        Assert.Equal(expected, LoginController.Validate(email, password));
    }

    [Fact]
    public void OptionsComeFromVariableThenFileAndRefusePlainHttpOutsideLoopback()
    {
        string file = Path.Combine(AppContext.BaseDirectory, "license-api-url.txt");
        try
        {
            File.WriteAllText(file, "https://licence.example/api\n");
            // The variable wins over the file, and the loaded base URI gains a trailing slash.
            Environment.SetEnvironmentVariable(Variable, "http://127.0.0.1:5000");
            Assert.Equal(new Uri("http://127.0.0.1:5000/"), AuthenticationApiOptions.Load().BaseUri);

            Environment.SetEnvironmentVariable(Variable, null);
            // With the variable cleared, the file is used; its trailing newline is dropped and a
            // slash is appended.
            Assert.Equal(new Uri("https://licence.example/api/"), AuthenticationApiOptions.Load().BaseUri);

            // Plain http to a host that is not loopback makes Load throw.
            Environment.SetEnvironmentVariable(Variable, "http://licence.example");
            Assert.Throws<InvalidOperationException>(() => AuthenticationApiOptions.Load());
        }
        finally
        {
            // Clearing the variable and the file in finally keeps them from leaking into other
            // tests.
            Environment.SetEnvironmentVariable(Variable, null);
            File.Delete(file);
        }
    }

    [Fact]
    public async Task AuthenticateIsRefusedWithTheServersMessage()
    {
        using var server = new LicenseApi(new Random().Next(20000, 40000));
        server.Start();
        var controller = new LoginController(new HttpAuthenticationService(new AuthenticationApiOptions(new Uri(server.BaseUrl + "/"))));

        var result = await controller.AuthenticateAsync("ann@example.com", "secret", rememberMe: true);

        Assert.False(result.Ok);
        Assert.Null(result.SessionToken);
        // The stub server refuses the login, and its message is passed through.
        Assert.StartsWith("Refused", result.Message);
    }

    [Fact]
    public async Task UnreachableServerGivesAResultNotAnException()
    {
        // The test expects nothing to be listening at this loopback address.
        var controller = new LoginController(new HttpAuthenticationService(new AuthenticationApiOptions(new Uri("http://127.0.0.1:9/"))));

        var result = await controller.CreateLaunchTokenAsync("session");

        Assert.False(result.Ok);
        Assert.StartsWith("The licence server could not be reached", result.Message);
    }
}
