// Plain stand-in for the sign-in library and its service: hands out opaque access tokens for client credentials.
using System;

namespace Microsoft.IdentityModel.Clients.ActiveDirectory
{
    public class ClientCredential
    {
        public ClientCredential(string clientId, string clientSecret)
        {
            if (string.IsNullOrEmpty(clientId))
            {
                throw new ArgumentException("A client id is required.", nameof(clientId));
            }

            if (string.IsNullOrEmpty(clientSecret))
            {
                throw new ArgumentException("A client secret is required.", nameof(clientSecret));
            }
        }
    }

    public class AuthenticationResult
    {
        public AuthenticationResult(string accessToken)
        {
            AccessToken = accessToken;
        }

        public string AccessToken { get; }
    }

    public class AuthenticationContext
    {
        public AuthenticationContext(string authority, bool validateAuthority)
        {
        }

        public AuthenticationResult AcquireToken(string resource, ClientCredential clientCredential)
        {
            if (clientCredential == null)
            {
                throw new ArgumentNullException(nameof(clientCredential));
            }

            // Returns a random hex string without contacting the authority, unlike the library,
            // which requests a token from it.
            return new AuthenticationResult(Guid.NewGuid().ToString("N"));
        }
    }
}
