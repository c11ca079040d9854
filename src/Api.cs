/*
 * Talks JSON over HTTP with the server's /api paths, sharing one cookie container and a CSRF token
 * that any response may replace, and raising ApiException for failed calls. Sign-in runs Login,
 * then Mfa when the server asks for a code, then CreateToken, which stores a device token
 * encrypted for the current Windows user and drops the cookie session. CheckLicense and Logout
 * send that stored token in a header and write the result into Settings. Catalog turns the
 * server's category list into CatalogItem lists, and Icon caches downloaded icon files on disk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace DranoNia.InstallerPro
{
    /// <summary>En API-fejl med HTTP-status og serverens fejlkode.</summary>
    class ApiException : Exception
    {
        /// <summary>
        /// HTTP status of the failed response, 0 when no response arrived at all, or 401/500 for
        /// the checks this class raises itself.
        /// </summary>
        public readonly int Status;
        /// <summary>
        /// The server's "error" field, falling back to "error", or the local codes "offline",
        /// "no_token" and "login_required".
        /// </summary>
        public readonly string Error;
        public ApiException(int status, string error, string message) : base(message) { Status = status; Error = error; }
    }

    /// <summary>
    /// Pro-appens samtale med dranonia.dk's /api.
    /// </summary>
    class Api
    {
        /// <summary>
        /// Every API path is appended straight after this value, so it must keep its trailing
        /// slash.
        /// DRANONIA_SITE, when set, points it at another server.
        /// </summary>
        public readonly string Site = Environment.GetEnvironmentVariable("DRANONIA_SITE") ?? "https://www.dranonia.dk/";
        /// <summary>
        /// One jar for all calls, so the session cookie from the CSRF fetch and login carries into
        /// the MFA and token requests.
        /// </summary>
        readonly CookieContainer jar = new CookieContainer();
        /// <summary>
        /// Starts empty, so the first request goes out without the CSRF header; Call replaces it
        /// whenever a response body holds a string "csrf".
        /// </summary>
        string csrf = "";

        static string TokenFile { get { return Path.Combine(Settings.Dir, "token.bin"); } }

        /// <summary>
        /// Runs once before any request in the process; the OR adds TLS 1.2 while keeping the
        /// protocols already enabled.
        /// </summary>
        static Api() { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }

        // ------------ kaldet ------------

        Dictionary<string, object> Call(string path, string method, object body, string token)
        {
            // Call sends Site + path, with an optional JSON body and, when token is not null, the
            // token header; it parses any response body, error or not, as a JSON object, refreshes
            // csrf and throws ApiException for status 400 and up.
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Site + path);
            r.Method = method; r.CookieContainer = jar;
            r.UserAgent = "DranoNia-InstallerPro/1.0.2";
            r.Timeout = 30000; r.Accept = "application/json";
            if (csrf.Length > 0) r.Headers["X-CSRF-Token"] = csrf;
            if (token != null) r.Headers["X-CC-Token"] = token;
            HttpWebResponse w;
            try
            {
                // Offline, opening the request stream for a body is what fails, so it is sent here.
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                    r.ContentType = "application/json"; r.ContentLength = data.Length;
                    using (Stream s = r.GetRequestStream()) s.Write(data, 0, data.Length);
                }
                // Error statuses surface here as a WebException that still carries the response.
                w = (HttpWebResponse)r.GetResponse();
            }
            catch (WebException ex)
            {   // 4xx/5xx kommer som WebException med response
                // A WebException with no response (DNS failure, refused connection, timeout)
                // becomes status 0 "offline"; one with a response is read like a success.
                w = ex.Response as HttpWebResponse;
                if (w == null) throw new ApiException(0, "offline", "Ingen forbindelse til dranonia.dk (" + ex.Message + ")");
            }
            using (w)
            using (StreamReader sr = new StreamReader(w.GetResponseStream(), Encoding.UTF8))
            {
                Dictionary<string, object> j;
                // An empty, non-JSON or array body, or the literal null, yields an empty
                // dictionary, so callers can always use TryGetValue.
                try { j = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(sr.ReadToEnd()) ?? new Dictionary<string, object>(); }
                catch (Exception) { j = new Dictionary<string, object>(); }
                object c;   // CSRF-token skifter
                // Taken before the status check, so even an error response refreshes the token for
                // the next call.
                if (j.TryGetValue("csrf", out c) && c is string) csrf = (string)c;
                int status = (int)w.StatusCode;
                // Example: a 403 with {"error":"x"} and no message throws ApiException(403, "x",
                // "Serveren svarede med fejl 403.").
                if (status >= 400) throw new ApiException(status, Str(j, "error") ?? "error", Str(j, "message") ?? "Serveren svarede med fejl " + status + ".");
                return j;
            }
        }

        /// <summary>
        /// Gives the value only when it is a string; a null dictionary, a missing key or a number
        /// such as {"until":5} all give null.
        /// </summary>
        public static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            return d != null && d.TryGetValue(k, out v) && v is string ? (string)v : null;
        }

        // ------------ login ------------

        /// <summary>Returnerer true hvis der skal indtastes en tofaktor-kode.</summary>
        public bool Login(string email, string password)
        {
            // The GET comes first so the response's CSRF token and session cookie exist before the
            // login POST.
            Call("api/auth.php?action=me", "GET", null, null);   // henter CSRF-token
            Dictionary<string, object> j = Call("api/auth.php?action=login", "POST",
                new Dictionary<string, object> { { "email", email }, { "password", password } }, null);
            object m;
            // True only for a JSON boolean true; a string "true" or a missing field gives false.
            return j.TryGetValue("mfa_required", out m) && m is bool && (bool)m;
        }

        public void Mfa(string code)
        {
            // Uses the session cookie left by Login; a rejected code throws ApiException.
            Call("api/auth.php?action=mfa_login", "POST", new Dictionary<string, object> { { "code", code } }, null);
        }

        public void CreateToken()
        {
            // Needs the signed-in session from Login or Mfa; the machine name goes along as the
            // device name.
            Dictionary<string, object> j = Call("api/installer.php?action=pro_token", "POST",
                new Dictionary<string, object> { { "device", Environment.MachineName } }, null);
            string t = Str(j, "token");
            // Without a token nothing is written to disk.
            if (t == null) throw new ApiException(500, "no_token", "Serveren gav ikke noget login.");
            Directory.CreateDirectory(Settings.Dir);
            // knyttet til den Windows-bruger der er logget ind, da appen bor i %LOCALAPPDATA%
            File.WriteAllBytes(TokenFile, ProtectedData.Protect(Encoding.ASCII.GetBytes(t), null, DataProtectionScope.CurrentUser));
            // browser-sessionen ryddes, kun API'et skal kende Pro-appen
            try { Call("api/auth.php?action=logout", "POST", new Dictionary<string, object>(), null); } catch (ApiException) { }
        }

        /// <summary>
        /// Reads and decrypts the file on every call; a missing file or a failed decryption gives
        /// null.
        /// </summary>
        public static string Token()
        {
            try
            {
                return File.Exists(TokenFile) ? Encoding.ASCII.GetString(ProtectedData.Unprotect(File.ReadAllBytes(TokenFile), null, DataProtectionScope.CurrentUser)) : null;
            }
            catch (CryptographicException) { return null; }
        }
        /// <summary>
        /// Decrypts the file on each access.
        /// </summary>
        public static bool HasToken { get { return Token() != null; } }

        // ------------ licens ------------

        /// <summary>Opdaterer licensstatus og brugeroplysninger fra serveren.</summary>
        public void CheckLicense(Settings s)
        {
            string t = Token();
            // Fails without any network call and leaves the settings as they are.
            if (t == null) throw new ApiException(401, "login_required", "Log ind i appen.");
            Dictionary<string, object> j;
            try { j = Call("api/installer.php?action=pro_check", "GET", null, t); }
            catch (ApiException ex)
            {
                // Only a server 401 deletes the token and saves Licensed = false; other errors,
                // such as offline (0), leave settings unchanged so the offline check in Settings
                // can still apply.
                if (ex.Status == 401) { Forget(); s.Licensed = false; s.Save(); }
                throw;
            }
            // A missing or non-object "user" leaves u null, and Str then gives null name and
            // email.
            Dictionary<string, object> u = j.ContainsKey("user") && j["user"] is Dictionary<string, object> ? (Dictionary<string, object>)j["user"] : null;
            object lic;
            s.Licensed = j.TryGetValue("licensed", out lic) && lic is bool && (bool)lic;
            s.LicenseUntil = Str(j, "until");
            // Round-trip ISO 8601 local time, parsed back by Settings.LicenseValidOffline.
            s.LicenseChecked = DateTime.Now.ToString("o");
            s.UserName = Str(u, "name"); s.UserEmail = Str(u, "email");
            s.Save();
        }

        public void Logout(Settings s)
        {
            string t = Token();
            if (t != null)
            {
                // The server logout is a best effort; the local token and fields are cleared
                // either way.
                try { Call("api/installer.php?action=pro_logout", "POST", new Dictionary<string, object>(), t); } catch (ApiException) { }
            }
            Forget();
            s.Licensed = false; s.LicenseChecked = s.UserName = s.UserEmail = s.LicenseUntil = null;
            s.Save();
        }

        /// <summary>
        /// Only IOException is swallowed here.
        /// </summary>
        static void Forget() { try { if (File.Exists(TokenFile)) File.Delete(TokenFile); } catch (IOException) { } }

        // ------------ katalog + programdata ------------

        /// <summary>Henter kataloget, grupperet i kategorier.</summary>
        public List<KeyValuePair<string, List<CatalogItem>>> Catalog()
        {
            Dictionary<string, object> j = Call("api/installer.php?action=catalog", "GET", null, null);
            List<KeyValuePair<string, List<CatalogItem>>> cats = new List<KeyValuePair<string, List<CatalogItem>>>();
            // JavaScriptSerializer yields JSON arrays as ArrayList and objects as dictionaries;
            // any other shape returns an empty list.
            ArrayList catArr = j.ContainsKey("categories") ? j["categories"] as ArrayList : null;
            if (catArr == null) return cats;
            foreach (object o in catArr)
            {
                Dictionary<string, object> c = o as Dictionary<string, object>;
                if (c == null) continue;
                List<CatalogItem> items = new List<CatalogItem>();
                ArrayList itemArr = c.ContainsKey("items") ? c["items"] as ArrayList : null;
                if (itemArr != null)
                    foreach (object it in itemArr)
                    {
                        Dictionary<string, object> d = it as Dictionary<string, object>;
                        string key = Str(d, "key");
                        // Non-object items (d is null), items without a string key and keys
                        // starting with "link:" are all skipped.
                        if (key == null || key.StartsWith("link:")) continue;
                        // Example: "app|x64" gives Id "app" and Arch "x64"; "app" gives Arch null;
                        // segments after the second are dropped.
                        string[] p = key.Split('|');
                        items.Add(new CatalogItem { Id = p[0], Arch = p.Length > 1 ? p[1] : null, Name = Str(d, "name") ?? key, Icon = Str(d, "icon") });
                    }
                // A nameless category gets "", and categories with no usable items are still
                // added.
                cats.Add(new KeyValuePair<string, List<CatalogItem>>(Str(c, "name") ?? "", items));
            }
            return cats;
        }

        /// <summary>Henter et ikon og gemmer det lokalt under icons.</summary>
        public byte[] Icon(string path)
        {
            // The cache is keyed only by file name, so two paths ending in the same file name
            // share one cached file.
            string file = Path.GetFileName(path);
            string local = Path.Combine(Settings.Dir, "icons", file);
            // A cached icon is returned with no network call.
            if (File.Exists(local)) return File.ReadAllBytes(local);
            using (WebClient wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.UserAgent] = "DranoNia-InstallerPro/1.0.2";
                // WebClient bypasses Call, so failures throw WebException rather than
                // ApiException, and nothing is written to disk.
                byte[] data = wc.DownloadData(Site + path);
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                File.WriteAllBytes(local, data);
                return data;
            }
        }
    }

    class CatalogItem
    {
        /// <summary>
        /// Id is the key before the first '|', Arch the part after it or null, and Name falls back
        /// to the whole key.
        /// </summary>
        public string Id;
        public string Name;
        public string Icon;
        public string Arch;
    }
}
