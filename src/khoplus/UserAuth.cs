/*
 * Keeps the signed-in account state for the process in the static Current session and stores it as
 * JSON under the user's application data folder. Startup runs through BootstrapSession:
 * TryRestoreLocal reads the file, TryValidateRemote checks it against the server's session
 * endpoint, and EnsureGuest falls back to a server guest login or, if that throws, to a session
 * built locally with a "local-guest-" token. Login posts the credentials with the machine token,
 * builds a UserSession from the JSON reply and saves it. ApplyHeaders adds the session token to
 * later requests, and Clear removes both the in-memory and the on-disk copy. Every role this class
 * assigns is either passed through NormalizeRole or set to "guest".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace KhoChrome
{
    /// <summary>Phiên tài khoản: khách (mặc định) / Pro / VIP từ máy chủ Kho.</summary>
    public sealed class UserSession
    {
        public string Username = "";
        public string Role = "guest";
        public string SessionToken = "";
        /// <summary>
        /// A value of 0 means no download limit; ReadKbps and the restore defaults give VIP
        /// sessions 0.
        /// </summary>
        public int DownloadKbps = 512;
        /// <summary>
        /// Seconds since the Unix epoch; 0 means the server sent no expiry.
        /// </summary>
        public long ExpiresUnix;

        public bool IsGuest { get { return string.Equals(Role, "guest", StringComparison.OrdinalIgnoreCase); } }
        public bool IsPro { get { return string.Equals(Role, "pro", StringComparison.OrdinalIgnoreCase); } }
        public bool IsVip { get { return string.Equals(Role, "vip", StringComparison.OrdinalIgnoreCase); } }
        public bool CanUpload { get { return IsVip; } }
        public bool IsElevated { get { return IsPro || IsVip; } }
        /// <summary>
        /// Pro is still throttled, only VIP is not.
        /// </summary>
        public bool IsThrottled { get { return !IsVip; } }
        /// <summary>
        /// Reads 512 when DownloadKbps is 0 or negative, so a VIP session reads 512 here, while the
        /// setter writes DownloadKbps unchanged.
        /// </summary>
        public int GuestDownloadKbps { get { return DownloadKbps <= 0 ? 512 : DownloadKbps; } set { DownloadKbps = value; } }
    }

    public static class UserAuth
    {
        /// <summary>
        /// Null means no session; Login, TryRestoreLocal and EnsureGuest set it, and Clear resets
        /// it.
        /// </summary>
        public static UserSession Current;

        public static string Login(string server, string machineToken, string username, string password)
        {
            server = (server ?? "").Trim().TrimEnd('/');
            if (server.Length == 0) throw new InvalidOperationException("Hãy nhập URL máy chủ.");
            if (string.IsNullOrEmpty(machineToken)) throw new InvalidOperationException("Chưa có mã kết nối máy chủ.");
            username = (username ?? "").Trim();
            password = password ?? "";
            if (username.Length == 0) throw new InvalidOperationException("Hãy nhập tên đăng nhập.");
            if (password.Length == 0) throw new InvalidOperationException("Hãy nhập mật khẩu.");

            Dictionary<string, object> body = new Dictionary<string, object>();
            body["username"] = username;
            body["password"] = password;
            // The machine token is sent both in the JSON body and in the X-Token header.
            body["token"] = machineToken ?? "";
            string json = new JavaScriptSerializer().Serialize(body);

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(server + "/api/login.php");
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.Accept = "application/json";
            if (!string.IsNullOrEmpty(machineToken))
                req.Headers["X-Token"] = machineToken;
            req.Timeout = 20000;

            byte[] buf = Encoding.UTF8.GetBytes(json);
            // ContentLength must be set before the request stream is opened and written.
            req.ContentLength = buf.Length;
            using (Stream stream = req.GetRequestStream())
                stream.Write(buf, 0, buf.Length);

            string raw;
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    raw = sr.ReadToEnd();
            }
            catch (WebException ex)
            {
                // Error statuses still carry a JSON body with the server's message, so the body is
                // read; only failures without any response, such as timeouts, are rethrown.
                if (ex.Response == null) throw;
                using (StreamReader sr = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                    raw = sr.ReadToEnd();
            }

            // A reply that is not a JSON object becomes null here and is treated as a failed
            // login.
            Dictionary<string, object> root = new JavaScriptSerializer().DeserializeObject(raw) as Dictionary<string, object>;
            if (root == null || !IsTrue(root, "ok"))
            {
                string msg = TextOf(root, "message", "Đăng nhập thất bại.");
                // Server messages that mention a wrong name or password are replaced with a fuller
                // message that names the username that was tried.
                if (msg.IndexOf("mật khẩu", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    msg.IndexOf("Sai tên", StringComparison.OrdinalIgnoreCase) >= 0)
                    msg = "Sai tên đăng nhập hoặc mật khẩu cho tài khoản \"" + username + "\".\nMẫu: pro/pro · vip/vip (đổi trong Quản lý web nếu đã sửa).";
                throw new InvalidOperationException(msg);
            }

            UserSession session = new UserSession();
            session.Username = TextOf(root, "username", username);
            session.Role = NormalizeRole(TextOf(root, "role", "guest"));
            session.SessionToken = TextOf(root, "userToken", "");
            session.DownloadKbps = ReadKbps(root, session.Role);
            session.ExpiresUnix = ReadExpires(root);
            // This check runs before Current is assigned, so a failed login leaves the previous
            // session in place.
            if (session.SessionToken.Length < 16)
                throw new InvalidOperationException("Máy chủ không trả phiên đăng nhập.");

            Current = session;
            // The session is saved after becoming current; SaveLocal swallows write errors, so a
            // disk failure does not undo the login.
            SaveLocal(session, server);
            return session.Role;
        }

        public static void ApplyHeaders(HttpWebRequest request)
        {
            // Does nothing without a session, so requests sent before login carry no user header.
            if (Current == null || string.IsNullOrEmpty(Current.SessionToken)) return;
            request.Headers.Add("X-User-Session", Current.SessionToken);
        }

        public static void Clear()
        {
            Current = null;
            try
            {
                // Deletes both the JSON file and the older text file; any file error is ignored,
                // and Current has already been cleared by then.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KhoDriver");
                string json = Path.Combine(dir, "user-session.json");
                if (File.Exists(json)) File.Delete(json);
                string old = Path.Combine(dir, "user-session.txt");
                if (File.Exists(old)) File.Delete(old);
            }
            catch { }
        }

        /// <summary>Khôi phục phiên đã lưu (JSON), bỏ qua phiên khách cục bộ.</summary>
        public static bool TryRestoreLocal(string expectedServer)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KhoDriver");
                string json = Path.Combine(dir, "user-session.json");
                if (!File.Exists(json)) return false;
                Dictionary<string, object> root = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(json)) as Dictionary<string, object>;
                if (root == null) return false;
                string token = TextOf(root, "userToken", "");
                // Tokens shorter than 16 characters and locally made guest tokens are never
                // restored, so a restart tries the server again.
                if (token.Length < 16 || token.StartsWith("local-guest-", StringComparison.OrdinalIgnoreCase)) return false;
                string server = TextOf(root, "server", "").Trim().TrimEnd('/');
                string expect = (expectedServer ?? "").Trim().TrimEnd('/');
                // A mismatch only counts when both servers are known; a file without a server, or
                // an empty expected server, is accepted.
                if (expect.Length > 0 && server.Length > 0 && !string.Equals(expect, server, StringComparison.OrdinalIgnoreCase))
                    return false; // session của máy chủ khác
                long expires = ReadExpires(root);
                // Allows 60 s of grace before deleting an expired file; an expiry of 0 skips the
                // check.
                if (expires > 0 && expires < UnixNow() - 60)
                {
                    try { File.Delete(json); } catch { }
                    return false;
                }
                UserSession session = new UserSession();
                session.Username = TextOf(root, "username", "");
                session.Role = NormalizeRole(TextOf(root, "role", "guest"));
                session.SessionToken = token;
                session.ExpiresUnix = expires;
                try
                {
                    // A stored limit is used as is, floored at 0 rather than the 64 ReadKbps
                    // applies; a missing or unreadable one falls back by role: VIP 0, Pro 4096,
                    // guest 512.
                    if (root.ContainsKey("downloadKbps") && root["downloadKbps"] != null)
                        session.DownloadKbps = Math.Max(0, Convert.ToInt32(root["downloadKbps"]));
                    else
                        session.DownloadKbps = session.IsVip ? 0 : (session.IsPro ? 4096 : 512);
                }
                catch { session.DownloadKbps = session.IsVip ? 0 : (session.IsPro ? 4096 : 512); }
                // A record without a username is rejected, and Current stays as it was.
                if (session.Username.Length == 0) return false;
                Current = session;
                return true;
            }
            catch { return false; }
        }

        /// <summary>Khôi phục phiên đã lưu, kiểm tra với máy chủ; nếu không có thì dùng phiên khách.</summary>
        public static void BootstrapSession(string server, string machineToken)
        {
            server = (server ?? "").Trim().TrimEnd('/');
            if (TryRestoreLocal(server))
            {
                // Validation is skipped without a machine token. When the server rejects the
                // session, TryValidateRemote has already called Clear, so Current is null and a
                // guest session takes its place.
                if (!string.IsNullOrEmpty(machineToken) && !TryValidateRemote(server, machineToken))
                {
                    if (Current == null || Current.SessionToken.StartsWith("local-guest-", StringComparison.OrdinalIgnoreCase))
                        EnsureGuest(server, machineToken);
                }
                return;
            }
            // No usable saved session, so fall back to a guest session.
            EnsureGuest(server, machineToken);
        }

        /// <summary>Hỏi máy chủ phiên hiện tại còn hợp lệ không; chỉ trả false khi máy chủ từ chối (401/403).</summary>
        public static bool TryValidateRemote(string server, string machineToken)
        {
            if (Current == null || string.IsNullOrEmpty(Current.SessionToken)) return false;
            // A local guest session cannot be checked on the server, so it is always reported
            // valid.
            if (Current.SessionToken.StartsWith("local-guest-", StringComparison.OrdinalIgnoreCase)) return true;
            server = (server ?? "").Trim().TrimEnd('/');
            // Without a server or machine token the session cannot be checked, so it is kept.
            if (server.Length == 0 || string.IsNullOrEmpty(machineToken)) return true;

            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(server + "/api/session.php");
                req.Method = "GET";
                req.Accept = "application/json";
                req.Timeout = 8000;
                req.Headers["X-Token"] = machineToken;
                req.Headers["X-User-Session"] = Current.SessionToken;

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    Dictionary<string, object> root = new JavaScriptSerializer().DeserializeObject(sr.ReadToEnd()) as Dictionary<string, object>;
                    // A reply that is not ok still keeps the session unchanged; only 401 or 403
                    // reject it.
                    if (root == null || !IsTrue(root, "ok")) return true;
                    Current.Username = TextOf(root, "username", Current.Username);
                    Current.Role = NormalizeRole(TextOf(root, "role", Current.Role));
                    string token = TextOf(root, "userToken", "");
                    // A new token replaces the current one only if it has at least 16 characters,
                    // the same minimum Login enforces.
                    if (token.Length >= 16) Current.SessionToken = token;
                    Current.DownloadKbps = ReadKbps(root, Current.Role);
                    // A reply without an expiry sets 0 here, and SaveLocal then writes a date
                    // seven days ahead.
                    Current.ExpiresUnix = ReadExpires(root);
                    SaveLocal(Current, server);
                    return true;
                }
            }
            catch (WebException ex)
            {
                // Only 401 and 403 clear the session and return false; other HTTP errors and
                // timeouts keep it.
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                if (resp != null &&
                    (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden))
                {
                    Clear();
                    return false;
                }
                return true;
            }
            catch { return true; }
        }

        /// <summary>Đảm bảo luôn có phiên (ít nhất là khách) khi chưa đăng nhập.</summary>
        public static void EnsureGuest(string server, string machineToken)
        {
            // Does nothing while any session exists, including a restored Pro or VIP one.
            if (Current != null) return;
            // Tries a server login with fixed guest credentials. Any failure, including an empty
            // server or a missing machine token, leads to a 24-hour local session that is never
            // written to disk.
            try { Login(server, machineToken, "khach", "khach"); }
            catch
            {
                Current = new UserSession
                {
                    Username = "khach",
                    Role = "guest",
                    SessionToken = "local-guest-" + Guid.NewGuid().ToString("N"),
                    DownloadKbps = 512,
                    ExpiresUnix = UnixNow() + 86400
                };
            }
        }

        private static long UnixNow()
        {
            // Whole seconds since 1970-01-01 UTC; the cast drops the fraction.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        private static long ReadExpires(Dictionary<string, object> root)
        {
            try
            {
                // Convert accepts a JSON number or numeric text; anything else gives 0, which
                // means no expiry.
                if (root != null && root.ContainsKey("expires") && root["expires"] != null)
                    return Convert.ToInt64(root["expires"]);
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// VIP always gets 0. Other roles try downloadKbps, then proDownloadKbps for Pro only, then
        /// guestDownloadKbps, each floored at 64; a Pro reply with no downloadKbps and a
        /// proDownloadKbps of 32 gives 64. Without any of these, Pro gets 4096 and guest gets 512.
        /// </summary>
        private static int ReadKbps(Dictionary<string, object> root, string role)
        {
            if (string.Equals(role, "vip", StringComparison.OrdinalIgnoreCase)) return 0;
            try
            {
                if (root.ContainsKey("downloadKbps") && root["downloadKbps"] != null)
                    return Math.Max(64, Convert.ToInt32(root["downloadKbps"]));
            }
            catch { }
            try
            {
                if (string.Equals(role, "pro", StringComparison.OrdinalIgnoreCase) &&
                    root.ContainsKey("proDownloadKbps") && root["proDownloadKbps"] != null)
                    return Math.Max(64, Convert.ToInt32(root["proDownloadKbps"]));
            }
            catch { }
            try
            {
                if (root.ContainsKey("guestDownloadKbps") && root["guestDownloadKbps"] != null)
                    return Math.Max(64, Convert.ToInt32(root["guestDownloadKbps"]));
            }
            catch { }
            if (!string.Equals(role, "pro", StringComparison.OrdinalIgnoreCase))
                return 512;
            return 4096;
        }

        public static string NormalizeRole(string role)
        {
            // " VIP " becomes "vip", while "admin" and null both become "guest".
            role = (role ?? "").Trim().ToLowerInvariant();
            if (role == "vip" || role == "pro") return role;
            return "guest";
        }

        private static void SaveLocal(UserSession session, string server)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KhoDriver");
                Directory.CreateDirectory(dir);
                Dictionary<string, object> data = new Dictionary<string, object>();
                data["username"] = session.Username;
                data["role"] = session.Role;
                data["userToken"] = session.SessionToken;
                data["downloadKbps"] = session.DownloadKbps;
                // Writes 512 instead of the VIP's 0 so this field always holds a positive limit.
                data["guestDownloadKbps"] = session.DownloadKbps > 0 ? session.DownloadKbps : 512;
                data["server"] = server;
                long exp = session.ExpiresUnix;
                // Without a server expiry the file gets one seven days (604800 s) from now, which
                // TryRestoreLocal later checks.
                if (exp <= 0) exp = UnixNow() + 604800;
                data["expires"] = exp;
                // Overwrites any earlier file, so only one session is stored.
                File.WriteAllText(Path.Combine(dir, "user-session.json"), new JavaScriptSerializer().Serialize(data));
            }
            catch { }
        }

        private static bool IsTrue(Dictionary<string, object> row, string key)
        {
            if (row == null || !row.ContainsKey(key) || row[key] == null) return false;
            object value = row[key];
            // Accepts a JSON bool, or text "1", "true" or "yes" in any case; a numeric 1 is read
            // as "1".
            if (value is bool) return (bool)value;
            string t = value.ToString().Trim().ToLowerInvariant();
            return t == "1" || t == "true" || t == "yes";
        }

        private static string TextOf(Dictionary<string, object> row, string key, string fallback)
        {
            // A missing or null key gives the fallback; any other value is converted to text, so a
            // number becomes its digits.
            if (row == null || !row.ContainsKey(key) || row[key] == null) return fallback;
            return row[key].ToString();
        }
    }
}
