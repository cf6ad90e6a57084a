namespace DALRITRO.Helpers.Google
{
    /// <summary>
    /// The Google section of cloudSettings.json: the OAuth client, the scopes it asks for, the
    /// sign-in endpoints and the base URIs of the services, so one file points every Google call
    /// at its server.
    /// </summary>
    public class GoogleConfig
    {
        public string application_name { get; set; }
        public string client_id { get; set; }
        public string client_secret { get; set; }
        /// <summary>
        /// Space-separated, as the authorization request sends them.
        /// </summary>
        public string scopes { get; set; }
        public string auth_uri { get; set; }
        public string token_uri { get; set; }
        public string userinfo_uri { get; set; }
        public string drive_base_uri { get; set; }
        public string people_base_uri { get; set; }
    }
}
