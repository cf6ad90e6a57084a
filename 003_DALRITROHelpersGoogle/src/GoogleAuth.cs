/*
 * Produces a GoogleActions for a Google account in one of two ways. GetAuth rebuilds the
 * credential from the account saved at authPath and keeps it only if a refresh of its token
 * succeeds. AuthGoogle runs a browser sign-in with PKCE: it listens on a loopback address, sends
 * the browser to the authorization endpoint, exchanges the returned code for tokens, looks up the
 * user, and saves the account only when the Drive scope was granted. Both paths end in
 * NewGoogleActions, which ties the tokens to a code flow built from config. AuthGoogle needs
 * state, codeVerifier, codeChallenge and browserPath, which only the six-argument constructor
 * sets.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Drive.v3;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;

namespace DALRITRO.Helpers.Google
{
    /// <summary>
    /// Signs in to Google: either the account saved in authPath (SCAuth JSON) or a new OAuth 2
    /// sign-in with PKCE in the browser, answered on a loopback listener.
    /// </summary>
    public class GoogleAuth
    {
        private readonly GoogleConfig config;
        private readonly string authPath;
        /// <summary>
        /// Sent with the authorization request and compared with the state that comes back on the
        /// redirect, so a response not from this request is dropped.
        /// </summary>
        private readonly string state;
        /// <summary>
        /// Sent only in the token exchange, where the token endpoint checks it against the
        /// codeChallenge sent earlier with method S256.
        /// </summary>
        private readonly string codeVerifier;
        private readonly string codeChallenge;
        private readonly string browserPath;

        public GoogleAuth(GoogleConfig prmConfig, string prmAuthPath)
        {
            config = prmConfig;
            authPath = prmAuthPath;
        }

        public GoogleAuth(GoogleConfig prmConfig, string prmAuthPath, string prmState, string prmCodeVerifier, string prmCodeChallenge, string prmBrowserPath)
            : this(prmConfig, prmAuthPath)
        {
            state = prmState;
            codeVerifier = prmCodeVerifier;
            codeChallenge = prmCodeChallenge;
            browserPath = prmBrowserPath;
        }

        /// <summary>
        /// The saved account, or null when there is none or its refresh token is refused.
        /// </summary>
        public GoogleActions GetAuth()
        {
            var scAuth = AppShared.ReadJsonFromFile<SCAuth>(authPath);
            // A file without a refresh token cannot be renewed, so it counts as no saved account.
            if (scAuth == null || string.IsNullOrEmpty(scAuth.refresh_token)) { return null; }

            var ga = NewGoogleActions(scAuth.id, scAuth.email, scAuth.access_token, scAuth.refresh_token);
            try
            {
                // The refresh checks that the saved grant still holds and also gets a fresh access
                // token; .Result blocks, and a failure inside the task arrives wrapped in
                // AggregateException.
                return ga.UserCredential.RefreshTokenAsync(CancellationToken.None).Result ? ga : null;
            }
            catch (AggregateException)
            {
                // The token endpoint refused the refresh token or could not be reached.
                return null;
            }
        }

        /// <summary>
        /// Opens the authorization address with the program at browserPath, takes the code that
        /// comes back to the loopback listener, exchanges it and saves the account to authPath.
        /// Null when the sign-in is refused or fails.
        /// </summary>
        public GoogleActions AuthGoogle()
        {
            // HttpListener prefixes must end in a slash, and the token exchange must send this
            // same string again as redirect_uri.
            string redirectUri = "http://" + IPAddress.Loopback + ":" + Comms.GetPort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(redirectUri);
            // Started before the browser opens, so the redirect cannot arrive before anything is
            // listening.
            listener.Start();
            try
            {
                string authorizationRequest = config.auth_uri + "?response_type=code&scope=" + Uri.EscapeDataString(config.scopes)
                    + "&redirect_uri=" + Uri.EscapeDataString(redirectUri) + "&client_id=" + Uri.EscapeDataString(config.client_id)
                    + "&state=" + state + "&code_challenge=" + codeChallenge + "&code_challenge_method=S256";
                Process.Start(browserPath, authorizationRequest);

                var contextTask = listener.GetContextAsync();
                // After five minutes without a redirect the sign-in is given up; the finally block
                // still stops the listener.
                if (!contextTask.Wait(TimeSpan.FromMinutes(5))) { return null; }
                var context = contextTask.Result;
                var query = context.Request.QueryString;
                // The page is sent before the checks below, so the browser tab gets it even when
                // the sign-in was refused and no code came back.
                byte[] page = Encoding.UTF8.GetBytes("<html><body>Sign-in finished. Please return to the app.</body></html>");
                context.Response.ContentLength64 = page.Length;
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();

                if (query.Get("code") == null || query.Get("state") != state) { return null; }

                using (var http = new HttpClient())
                {
                    var tokenRequest = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        { "code", query.Get("code") },
                        { "redirect_uri", redirectUri },
                        { "client_id", config.client_id },
                        { "client_secret", config.client_secret },
                        { "code_verifier", codeVerifier },
                        { "grant_type", "authorization_code" }
                    });
                    // A non-success status throws HttpRequestException, and faults inside .Result
                    // arrive as AggregateException; both become null below, while other exceptions
                    // reach the caller.
                    var tokenResult = http.PostAsync(config.token_uri, tokenRequest).Result.EnsureSuccessStatusCode();
                    var token = JsonConvert.DeserializeObject<GoogleTokenResponse>(tokenResult.Content.ReadAsStringAsync().Result);

                    http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.access_token);
                    var userInfo = JsonConvert.DeserializeObject<GoogleUserInfoResponse>(http.GetStringAsync(config.userinfo_uri).Result);

                    var ga = NewGoogleActions(userInfo.sub, userInfo.email, token.access_token, token.refresh_token);
                    // scope is the space-separated list of scopes the user actually granted, which
                    // can be narrower than config.scopes.
                    if (token.scope == null || !token.scope.Split(' ').Contains(DriveService.Scope.Drive))
                    {
                        // Not saved, so the next start asks again.
                        ga.ErrorMessage = "Google Drive permissions were not granted.";
                        return ga;
                    }
                    AppShared.WriteJsonToFile(new SCAuth(userInfo.sub, userInfo.email,
                        CustomEncoding.EncodedSecret(token.access_token), CustomEncoding.EncodedSecret(token.refresh_token)), authPath);
                    return ga;
                }
            }
            catch (Exception ex) when (ex is AggregateException || ex is HttpRequestException)
            {
                return null;
            }
            finally
            {
                listener.Stop();
            }
        }

        private GoogleActions NewGoogleActions(string id, string email, string accessToken, string refreshToken)
        {
            // The flow carries the client and the endpoints the credential needs to refresh its
            // own access token.
            var flow = new AuthorizationCodeFlow(new AuthorizationCodeFlow.Initializer(config.auth_uri, config.token_uri)
            {
                ClientSecrets = new ClientSecrets { ClientId = config.client_id, ClientSecret = config.client_secret },
                Scopes = config.scopes.Split(' ')
            });
            var token = new TokenResponse { AccessToken = accessToken, RefreshToken = refreshToken };
            return new GoogleActions { config = config, Email = email, UserCredential = new UserCredential(flow, id, token) };
        }
    }
}
