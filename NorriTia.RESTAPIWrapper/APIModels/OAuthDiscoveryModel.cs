using System.Collections.Generic;

namespace NorriTia.RESTAPIWrapper.APIModels
{
    /// <summary>
    /// The members of the OAuth discovery document that the domain and sign-in code read.
    /// </summary>
    public class OAuthDiscoveryModel
    {
        public string authorization_endpoint { get; set; }
        public string token_endpoint { get; set; }
        public string userinfo_endpoint { get; set; }
        public string end_session_endpoint { get; set; }
        public List<string> scopes_supported { get; set; }
    }
}
