// Stand-in for the Facebook C# SDK (package "Facebook", not served here): only the members FBBkup calls.
namespace Facebook
{
    public class FacebookClient
    {
        private readonly string accessToken;

        public FacebookClient(string accessToken)
        {
            this.accessToken = accessToken;
        }
    }

    public class FacebookOAuthResult
    {
        public FacebookOAuthResult(string accessToken)
        {
            AccessToken = accessToken;
        }

        public string AccessToken { get; private set; }
    }
}
