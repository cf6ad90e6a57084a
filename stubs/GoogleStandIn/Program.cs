// Stand-in for Google's servers and for the notification mail service (notify.php), which cannot
// be had on this machine. One HttpListener on 127.0.0.1:<port> answers:
//   /o/oauth2/auth, /token, /userinfo   OAuth 2 sign-in with PKCE for the one account it is given
//   /drive/v3/..., /upload/drive/v3/... the Drive v3 calls that GoogleDriveActions makes
//   /v1/people/{id}                     People, emailAddresses of that account
//   /notify.php                         appends each mail to outbox.txt
// Usage: mono GoogleStandIn.exe <port> <account e-mail> [store folder, default ./standin-store]
// The store folder keeps drive.json (files, folders, permissions and issued tokens), the files'
// content under blobs/, and outbox.txt (one JSON line per mail).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GoogleStandIn
{
    public class DriveFile
    {
        public string id { get; set; }
        public string name { get; set; }
        public string mimeType { get; set; }
        public List<string> parents { get; set; } = new List<string>();
        public long? size { get; set; }
        public DateTime createdTime { get; set; }
        public DateTime modifiedTime { get; set; }
        public bool trashed { get; set; }
        public bool starred { get; set; }
    }

    /// <summary>A resumable upload in progress: its metadata, the file it replaces (if any) and the bytes so far.</summary>
    public class UploadSession
    {
        public string Metadata { get; set; }
        public string TargetId { get; set; }
        public MemoryStream Data { get; } = new MemoryStream();
    }

    public class Store
    {
        public static Store Current;
        public List<DriveFile> files { get; set; } = new List<DriveFile>();
        public Dictionary<string, List<JObject>> permissions { get; set; } = new Dictionary<string, List<JObject>>();
        /// <summary>Issued access and refresh tokens, each with the scopes it grants.</summary>
        public Dictionary<string, string> accessTokens { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> refreshTokens { get; set; } = new Dictionary<string, string>();
        public int nextId { get; set; } = 1;

        public static List<JObject> Permissions(string fileId)
        {
            if (!Current.permissions.ContainsKey(fileId)) { Current.permissions[fileId] = new List<JObject>(); }
            return Current.permissions[fileId];
        }
    }

    public static class Program
    {
        const string FolderMimeType = "application/vnd.google-apps.folder";
        static string storeDir, email, sub, baseUrl;
        static readonly Dictionary<string, string[]> codes = new Dictionary<string, string[]>();     // code -> challenge, scope
        static readonly Dictionary<string, UploadSession> uploads = new Dictionary<string, UploadSession>();
        static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatString = "yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff'Z'"
        };

        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            email = args[1];
            storeDir = Path.GetFullPath(args.Length > 2 ? args[2] : "standin-store");
            sub = string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(email)).Take(8).Select(b => (b % 10).ToString()));
            baseUrl = "http://127.0.0.1:" + port;
            Directory.CreateDirectory(Path.Combine(storeDir, "blobs"));
            string statePath = Path.Combine(storeDir, "drive.json");
            Store.Current = File.Exists(statePath) ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(statePath)) : new Store();
            if (!Store.Current.files.Any(f => f.id == "root"))
            {
                Store.Current.files.Add(new DriveFile { id = "root", name = "My Drive", mimeType = FolderMimeType, createdTime = DateTime.UtcNow, modifiedTime = DateTime.UtcNow });
                Save();
            }

            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl + "/");
            listener.Start();
            Console.WriteLine("Google stand-in listening on " + baseUrl + " for " + email + ", store " + storeDir);
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    Reply(context, 500, Error(500, ex.Message));
                }
            }
        }

        static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath;
            string method = request.HttpMethod;
            var query = request.QueryString;
            byte[] body = ReadBody(request);
            Console.WriteLine(method + " " + request.Url.PathAndQuery);

            if (path == "/o/oauth2/auth") { Authorize(context, query); return; }
            if (path == "/token" && method == "POST") { Token(context, HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body))); return; }
            if (path == "/notify.php" && method == "POST") { Notify(context, body); return; }

            string scope = BearerScope(request);
            if (scope == null) { Reply(context, 401, Error(401, "Invalid Credentials")); return; }

            if (path == "/userinfo")
            {
                Reply(context, 200, new JObject { ["sub"] = sub, ["email"] = email, ["email_verified"] = true });
                return;
            }
            if (path.StartsWith("/v1/people/"))
            {
                // Only the id derived from the account's e-mail is found. The "me" that Google
                // accepts for the signed-in user gives 404 here, and personFields is ignored,
                // whereas Google answers 400 without it.
                if (path.Substring("/v1/people/".Length) != sub) { Reply(context, 404, Error(404, "Requested entity was not found.")); return; }
                Reply(context, 200, new JObject
                {
                    ["resourceName"] = "people/" + sub,
                    ["emailAddresses"] = new JArray(new JObject { ["metadata"] = new JObject { ["primary"] = true }, ["value"] = email })
                });
                return;
            }
            // Only the full Drive scope lets a Drive call through. Google also serves these calls
            // under narrower scopes such as drive.file.
            if (!scope.Split(' ').Contains("https://www.googleapis.com/auth/drive")) { Reply(context, 403, Error(403, "Insufficient Permission")); return; }
            if (path.StartsWith("/upload/drive/v3/files")) { Upload(context, path.Substring("/upload/drive/v3/files".Length).Trim('/'), query, body); return; }
            if (path.StartsWith("/drive/v3/files")) { Files(context, path.Substring("/drive/v3/files".Length).Trim('/').Split('/'), query, body); return; }
            Reply(context, 404, Error(404, "Not found: " + path));
        }

        // ---------------- OAuth 2 ----------------

        static void Authorize(HttpListenerContext context, NameValueCollection query)
        {
            // Stands in for the user's consent: every request is granted at once.
            string code = NewToken();
            codes[code] = new[] { query["code_challenge"], query["scope"] };
            string redirect = query["redirect_uri"] + "?code=" + code + "&state=" + Uri.EscapeDataString(query["state"] ?? "");
            context.Response.Redirect(redirect);
            context.Response.Close();
        }

        static void Token(HttpListenerContext context, NameValueCollection form)
        {
            string scope;
            var response = new JObject { ["expires_in"] = 3599, ["token_type"] = "Bearer" };
            // A code is redeemed once, and only with a code_verifier whose SHA-256, base64url
            // without padding, equals the stored code_challenge. A code asked for without a
            // code_challenge can never be redeemed, although Google lets PKCE be left out.
            // client_id, client_secret and redirect_uri go unchecked here, where Google checks
            // them.
            if (form["grant_type"] == "authorization_code" && form["code"] != null && codes.ContainsKey(form["code"]))
            {
                string[] grant = codes[form["code"]];
                codes.Remove(form["code"]);
                string challenge = Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(form["code_verifier"] ?? "")))
                    .Replace("+", "-").Replace("/", "_").Replace("=", "");
                if (challenge != grant[0]) { Reply(context, 400, new JObject { ["error"] = "invalid_grant", ["error_description"] = "code_verifier does not match" }); return; }
                scope = grant[1];
                string refreshToken = NewToken();
                // Every code exchange returns a refresh token here, while Google returns one only
                // when offline access was asked for. Refresh tokens are kept in drive.json, so
                // they outlive a restart.
                Store.Current.refreshTokens[refreshToken] = scope;
                response["refresh_token"] = refreshToken;
            }
            else if (form["grant_type"] == "refresh_token" && form["refresh_token"] != null && Store.Current.refreshTokens.ContainsKey(form["refresh_token"]))
            {
                // A refresh grant gives the scope of the original grant again and leaves the
                // refresh token usable.
                scope = Store.Current.refreshTokens[form["refresh_token"]];
            }
            else
            {
                Reply(context, 400, new JObject { ["error"] = "invalid_grant", ["error_description"] = "Bad Request" });
                return;
            }
            string accessToken = NewToken();
            Store.Current.accessTokens[accessToken] = scope;
            Save();
            response["access_token"] = accessToken;
            response["scope"] = scope;
            Reply(context, 200, response);
        }

        static string BearerScope(HttpListenerRequest request)
        {
            string authorization = request.Headers["Authorization"] ?? "";
            string token = authorization.StartsWith("Bearer ") ? authorization.Substring(7) : "";
            // Access tokens are looked up with no expiry check, so one stays valid while
            // drive.json keeps it, though Token reports expires_in 3599. Google's tokens expire.
            return Store.Current.accessTokens.ContainsKey(token) ? Store.Current.accessTokens[token] : null;
        }

        // ---------------- Drive v3 ----------------

        static void Files(HttpListenerContext context, string[] parts, NameValueCollection query, byte[] body)
        {
            string method = context.Request.HttpMethod;
            if (parts[0] == "")
            {
                if (method == "GET") { List(context, query); return; }
                if (method == "POST") { Reply(context, 200, ToJson(Create(JObject.Parse(Encoding.UTF8.GetString(body)), new byte[0]), query["fields"])); return; }
            }
            DriveFile file = Find(parts[0]);
            if (file == null) { Reply(context, 404, Error(404, "File not found: " + parts[0] + ".")); return; }

            if (parts.Length == 1 && method == "GET" && query["alt"] == "media") { Media(context, file); return; }
            if (parts.Length == 1 && method == "GET") { Reply(context, 200, ToJson(file, query["fields"])); return; }
            if (parts.Length == 1 && method == "DELETE") { Delete(file); Save(); Reply(context, 204, null); return; }
            if (parts.Length == 1 && method == "PATCH")
            {
                var metadata = JObject.Parse(Encoding.UTF8.GetString(body));
                if (metadata["name"] != null) { file.name = (string)metadata["name"]; }
                if (!string.IsNullOrEmpty(query["removeParents"])) { file.parents.RemoveAll(p => query["removeParents"].Split(',').Contains(p)); }
                if (!string.IsNullOrEmpty(query["addParents"])) { file.parents.AddRange(query["addParents"].Split(',').Select(p => Find(p).id)); }
                Save();
                Reply(context, 200, ToJson(file, query["fields"]));
                return;
            }
            if (parts.Length == 2 && parts[1] == "copy" && method == "POST")
            {
                var metadata = JObject.Parse(Encoding.UTF8.GetString(body));
                metadata["name"] = metadata["name"] ?? file.name;
                metadata["parents"] = metadata["parents"] ?? new JArray(file.parents);
                metadata["mimeType"] = file.mimeType;
                Reply(context, 200, ToJson(Create(metadata, File.ReadAllBytes(BlobPath(file.id))), query["fields"]));
                return;
            }
            if (parts.Length >= 2 && parts[1] == "permissions")
            {
                var permissions = Store.Permissions(file.id);
                if (method == "GET") { Reply(context, 200, new JObject { ["permissions"] = new JArray(permissions) }); return; }
                if (method == "POST")
                {
                    var permission = JObject.Parse(Encoding.UTF8.GetString(body));
                    permission["id"] = "p" + Store.Current.nextId++;
                    permissions.Add(permission);
                    Save();
                    Reply(context, 200, permission);
                    return;
                }
                if (method == "DELETE" && parts.Length == 3 && permissions.RemoveAll(p => (string)p["id"] == parts[2]) > 0)
                {
                    Save();
                    Reply(context, 204, null);
                    return;
                }
                Reply(context, 404, Error(404, "Permission not found: " + parts.Last() + "."));
                return;
            }
            Reply(context, 404, Error(404, "Not found"));
        }

        static void List(HttpListenerContext context, NameValueCollection query)
        {
            IEnumerable<DriveFile> found = Store.Current.files.Where(f => f.id != "root");
            string q = query["q"] ?? "";
            // Of q, only a parents clause and trashed = false are read, and any other clause is
            // ignored. Google filters by every clause, or answers 400 when it cannot parse one.
            var parent = Regex.Match(q, @"parents in '([^']*)'|'([^']*)' in parents");
            if (parent.Success)
            {
                DriveFile folder = Find(parent.Groups[1].Success ? parent.Groups[1].Value : parent.Groups[2].Value);
                found = found.Where(f => folder != null && f.parents.Contains(folder.id));
            }
            if (Regex.IsMatch(q, @"trashed\s*=\s*false")) { found = found.Where(f => !f.trashed); }

            int pageSize = string.IsNullOrEmpty(query["pageSize"]) ? 100 : int.Parse(query["pageSize"]);
            // The page token is a plain offset into the matches. With pageSize 100 and 250
            // matches, the tokens given are "100" and then "200", and none after the third page. A
            // token that is not a number throws and ends in 500, where Google's tokens are opaque.
            int start = string.IsNullOrEmpty(query["pageToken"]) ? 0 : int.Parse(query["pageToken"]);
            var all = found.ToList();
            string fields = query["fields"] == null || query["fields"] == "*" ? query["fields"] : Regex.Match(query["fields"], @"files\(([^)]*)\)").Groups[1].Value;
            var result = new JObject { ["kind"] = "drive#fileList", ["files"] = new JArray(all.Skip(start).Take(pageSize).Select(f => ToJson(f, fields))) };
            if (start + pageSize < all.Count) { result["nextPageToken"] = (start + pageSize).ToString(); }
            Reply(context, 200, result);
        }

        static void Media(HttpListenerContext context, DriveFile file)
        {
            byte[] content = File.ReadAllBytes(BlobPath(file.id));
            var range = Regex.Match(context.Request.Headers["Range"] ?? "", @"bytes=(\d+)-(\d*)");
            int from = 0, to = content.Length - 1;
            if (range.Success && content.Length > 0)
            {
                from = Math.Min(int.Parse(range.Groups[1].Value), content.Length);
                to = range.Groups[2].Value == "" ? to : Math.Min(int.Parse(range.Groups[2].Value), to);
                context.Response.StatusCode = 206;
                context.Response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + content.Length);
            }
            context.Response.ContentType = file.mimeType ?? "application/octet-stream";
            context.Response.ContentLength64 = Math.Max(0, to - from + 1);
            context.Response.OutputStream.Write(content, from, Math.Max(0, to - from + 1));
            context.Response.Close();
        }

        /// <summary>
        /// The client's resumable upload: a POST (new file) or PATCH (new content for fileId) with
        /// the metadata opens a session whose address is in Location; PUTs with Content-Range then
        /// send the content, 308 until it is complete.
        /// </summary>
        static void Upload(HttpListenerContext context, string fileId, NameValueCollection query, byte[] body)
        {
            string method = context.Request.HttpMethod;
            if ((method == "POST" || method == "PATCH") && query["upload_id"] == null)
            {
                if (fileId != "" && Find(fileId) == null) { Reply(context, 404, Error(404, "File not found: " + fileId + ".")); return; }
                string metadata = Encoding.UTF8.GetString(body);
                // As in Drive, the folder a file is uploaded into must exist.
                var parents = string.IsNullOrWhiteSpace(metadata) ? null : JObject.Parse(metadata)["parents"];
                string missingParent = parents?.Select(p => (string)p).FirstOrDefault(p => Find(p) == null);
                if (missingParent != null) { Reply(context, 404, Error(404, "File not found: " + missingParent + ".")); return; }
                string uploadId = "u" + Store.Current.nextId++;
                uploads[uploadId] = new UploadSession { Metadata = metadata, TargetId = fileId };
                context.Response.AddHeader("Location", baseUrl + "/upload/drive/v3/files?uploadType=resumable&upload_id=" + uploadId);
                Reply(context, 200, null);
                return;
            }
            string id = query["upload_id"];
            if (id == null || !uploads.ContainsKey(id)) { Reply(context, 404, Error(404, "Upload session not found")); return; }
            var upload = uploads[id];
            upload.Data.Write(body, 0, body.Length);
            var total = Regex.Match(context.Request.Headers["Content-Range"] ?? "", @"/(\d+)$");
            if (total.Success && upload.Data.Length >= long.Parse(total.Groups[1].Value))
            {
                var metadata = string.IsNullOrWhiteSpace(upload.Metadata) ? new JObject() : JObject.Parse(upload.Metadata);
                DriveFile file = Find(upload.TargetId);
                if (file == null)
                {
                    file = Create(metadata, upload.Data.ToArray());
                }
                else
                {
                    file.name = (string)metadata["name"] ?? file.name;
                    file.size = upload.Data.Length;
                    file.modifiedTime = DateTime.UtcNow;
                    File.WriteAllBytes(BlobPath(file.id), upload.Data.ToArray());
                    Save();
                }
                uploads.Remove(id);
                Reply(context, 200, ToJson(file, query["fields"]));
                return;
            }
            if (upload.Data.Length > 0) { context.Response.AddHeader("Range", "bytes=0-" + (upload.Data.Length - 1)); }
            Reply(context, 308, null);
        }

        static DriveFile Create(JObject metadata, byte[] content)
        {
            // A parent id that matches no file is kept as given, while Drive answers 404 for an
            // unknown parent. Upload checks parents before it opens a session, but the files POST
            // and copy reach here without that check.
            var parents = metadata["parents"] != null ? metadata["parents"].Select(p => Find((string)p)?.id ?? (string)p).ToList() : new List<string> { "root" };
            var now = DateTime.UtcNow;
            var file = new DriveFile
            {
                id = "f" + Store.Current.nextId++ + NewToken().Substring(0, 8),
                name = (string)metadata["name"] ?? "Untitled",
                mimeType = (string)metadata["mimeType"] ?? "application/octet-stream",
                parents = parents,
                starred = (bool?)metadata["starred"] ?? false,
                createdTime = now,
                modifiedTime = now
            };
            if (file.mimeType != FolderMimeType)
            {
                file.size = content.Length;
                File.WriteAllBytes(BlobPath(file.id), content);
            }
            Store.Current.files.Add(file);
            Save();
            return file;
        }

        static void Delete(DriveFile file)
        {
            foreach (var child in Store.Current.files.Where(f => f.parents.Contains(file.id)).ToList()) { Delete(child); }
            Store.Current.files.Remove(file);
            Store.Current.permissions.Remove(file.id);
            if (File.Exists(BlobPath(file.id))) { File.Delete(BlobPath(file.id)); }
        }

        static DriveFile Find(string id)
        {
            return Store.Current.files.FirstOrDefault(f => f.id == id);
        }

        // ---------------- notify.php ----------------

        static void Notify(HttpListenerContext context, byte[] body)
        {
            JObject mail;
            try
            {
                mail = JObject.Parse(Encoding.UTF8.GetString(body));
            }
            catch (JsonReaderException)
            {
                ReplyText(context, 400, "Invalid request");
                return;
            }
            var entry = new JObject { ["recipient"] = mail["recipient"], ["subject"] = mail["subject"], ["body"] = mail["body"], ["type"] = mail["type"] };
            File.AppendAllText(Path.Combine(storeDir, "outbox.txt"), entry.ToString(Formatting.None) + Environment.NewLine);
            ReplyText(context, 200, "Mail sent to " + mail["recipient"]);
        }

        // ---------------- helpers ----------------

        /// <summary>
        /// The file with the fields asked for, as Drive answers: "id, name" or "*", and kind, id,
        /// name and mimeType when none are asked for.
        /// </summary>
        static JObject ToJson(DriveFile file, string fields)
        {
            var json = JObject.Parse(JsonConvert.SerializeObject(file, jsonSettings));
            json["kind"] = "drive#file";
            if (json["size"] != null) { json["size"] = json["size"].ToString(); }
            if (fields == "*") { return json; }
            var names = (fields ?? "kind,id,name,mimeType").Split(',').Select(x => x.Trim()).ToList();
            return new JObject(json.Properties().Where(x => names.Contains(x.Name)));
        }

        static JObject Error(int code, string message)
        {
            return new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message, ["errors"] = new JArray(new JObject { ["message"] = message }) } };
        }

        static byte[] ReadBody(HttpListenerRequest request)
        {
            var body = new MemoryStream();
            Stream input = request.InputStream;
            if ((request.Headers["Content-Encoding"] ?? "").Contains("gzip")) { input = new GZipStream(input, CompressionMode.Decompress); }
            input.CopyTo(body);
            return body.ToArray();
        }

        static void Reply(HttpListenerContext context, int status, JObject json)
        {
            context.Response.StatusCode = status;
            if (json != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
                context.Response.ContentType = "application/json; charset=UTF-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }

        static void ReplyText(HttpListenerContext context, int status, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        static string NewToken()
        {
            var bytes = new byte[32];
            RandomNumberGenerator.Create().GetBytes(bytes);
            return Convert.ToBase64String(bytes).Replace("+", "-").Replace("/", "_").Replace("=", "");
        }

        static string BlobPath(string id)
        {
            return Path.Combine(storeDir, "blobs", id);
        }

        static void Save()
        {
            File.WriteAllText(Path.Combine(storeDir, "drive.json"), JsonConvert.SerializeObject(Store.Current, Formatting.Indented, jsonSettings));
        }
    }
}
