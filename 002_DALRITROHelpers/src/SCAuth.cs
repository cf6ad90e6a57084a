/*
 * Stores an account's id, email and encoded tokens, and decodes the usable tokens on first read.
 * Only the _safe forms are meant to be set; the access_token and refresh_token getters decode them
 * through CustomEncoding.DecodedSecret and cache the result.
 */
using Newtonsoft.Json;

namespace DALRITRO.Helpers
{
    public class SCAuth
    {
        public SCAuth() { }
        public SCAuth(string prmId, string prmEmail, string prmAccessTokenSafe, string prmRefreshTokenSafe)
        {
            id = prmId;
            email = prmEmail;
            access_token_safe = prmAccessTokenSafe;
            refresh_token_safe = prmRefreshTokenSafe;
        }
        public string id { get; set; }
        public string email { get; set; }
        public string access_token_safe { get; set; }
        public string refresh_token_safe { get; set; }

        /// <summary>
        /// Runtime-only message; never written to or read from JSON.
        /// </summary>
        [JsonIgnore()]
        public string error_msg { get; set; }

        private string _access_token;
        private string _refresh_token;
        /// <summary>
        /// _access_token, getter readonly
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string access_token
        {
            get
            {
                // Decoded once and cached. Changing access_token_safe after the first read does
                // not change the returned value. Null or empty input stays null, and Json.NET then
                // omits the property.
                if (string.IsNullOrEmpty(_access_token) && !string.IsNullOrEmpty(this.access_token_safe))
                    _access_token = CustomEncoding.DecodedSecret(this.access_token_safe);
                return _access_token;
            }
        }
        /// <summary>
        /// _refresh_token, getter readonly
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string refresh_token
        {
            get
            {
                // Same lazy decode-and-cache rule as access_token.
                if (string.IsNullOrEmpty(_refresh_token) && !string.IsNullOrEmpty(this.refresh_token_safe))
                    _refresh_token = CustomEncoding.DecodedSecret(this.refresh_token_safe);
                return _refresh_token;
            }
        }
    }
}
