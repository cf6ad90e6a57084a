using Google.Apis.Auth.OAuth2;

namespace DALRITRO.Helpers.Google
{
    /// <summary>
    /// One signed-in Google account: its credential, which refreshes itself, and the settings the
    /// services are built from. ErrorMessage is set when the sign-in worked but fell short.
    /// </summary>
    public class GoogleActions
    {
        public GoogleConfig config { get; set; }
        public UserCredential UserCredential { get; set; }
        public string Email { get; set; }
        public string ErrorMessage { get; set; }
    }
}
