/*
 * Talks to the server's account endpoints over HTTP with JSON bodies and turns each reply into a
 * flat result object. Every public call builds its base address from the host and list port, sends
 * through SendJson, and reads fields with the tolerant GetStr, GetBool and GetInt helpers, which
 * fall back to empty, false or zero instead of throwing. Failures are reported, not thrown: in
 * every call but GetConfig a connection-level failure sets Code to network_error and a reply
 * without a JSON object sets bad_response, and otherwise the server's own ok, code and error
 * fields are copied through. The session token goes back as a bearer header on the me,
 * change-password and launch-ticket calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace MivaFen.Core
{
    /// <summary>
    /// 服务端账号角色信息
    /// </summary>
    internal sealed class AuthRoleInfo
    {
        /// <summary>
        /// Filled by ParseRoles from a role entry's player_id, name and scene_id; missing keys
        /// leave the empty string or zero.
        /// </summary>
        public string PlayerId = "";
        public string Name = "";
        public int SceneId;
    }

    /// <summary>
    /// 输入账号后的存在性检查结果
    /// </summary>
    internal sealed class AuthCheckResult
    {
        /// <summary>
        /// Copied from the server's ok field; stays false on network or format failures, where Code
        /// is set locally to network_error or bad_response instead.
        /// </summary>
        public bool Ok;
        public string Status = "";
        public string Username = "";
        public int RoleCount;
        /// <summary>
        /// Holds only the trimmed, non-blank entries of role_names, so its count can be smaller
        /// than RoleCount, which is read separately.
        /// </summary>
        public List<string> RoleNames = new List<string>();
        public bool InviteRequired;
        public string Code = "";
        public string Error = "";
    }

    /// <summary>
    /// 注册/登录/绑定/改密 的统一结果
    /// </summary>
    internal sealed class AuthSessionResult
    {
        /// <summary>
        /// Filled by ParseSession for login, register, claim, me and change-password replies; false
        /// whenever Code is network_error or bad_response.
        /// </summary>
        public bool Ok;
        public string Username = "";
        /// <summary>
        /// In GetMe, falls back to the token that was sent when the server reports ok but returns
        /// no token.
        /// </summary>
        public string SessionToken = "";
        public bool ClaimedLegacy;
        /// <summary>
        /// Kept as the server's text; no date parsing happens here.
        /// </summary>
        public string CreatedAt = "";
        public string LastLoginAt = "";
        /// <summary>
        /// Never null after ParseSession, because ParseRoles returns an empty list when roles is
        /// missing or not a list.
        /// </summary>
        public List<AuthRoleInfo> Roles = new List<AuthRoleInfo>();
        public string Code = "";
        public string Error = "";
        public string Message = "";
    }

    /// <summary>
    /// 启动签名凭证结果
    /// </summary>
    internal sealed class AuthTicketResult
    {
        /// <summary>
        /// Filled by IssueLaunchTicket; ExpiresAt is the raw server string.
        /// </summary>
        public bool Ok;
        public string Account = "";
        public string Ticket = "";
        public string ExpiresAt = "";
        public string Code = "";
        public string Error = "";
    }

    /// <summary>
    /// 认证服务配置结果
    /// </summary>
    internal sealed class AuthConfigResult
    {
        /// <summary>
        /// Only GetConfig fills this, and unlike the other results it has no Code, so a failed
        /// fetch shows as Ok false with Error set.
        /// </summary>
        public bool Ok;
        public bool AuthEnabled;
        public bool RequireAuth;
        public bool InviteRequired;
        public string Error = "";
    }

    /// <summary>
    /// 账号认证客户端 — 面向服务端的 HTTP/JSON 接口。
    /// </summary>
    internal static class AuthClient
    {
        /// <summary>
        /// Produces scheme, host and port with no trailing slash, so callers append paths starting
        /// with /api/auth/. HTTPS is chosen when the port is 443 or the host was typed with an
        /// https prefix; a host typed as a full URL is cut down to its host name, dropping any path
        /// or port in it, and listPort is always appended. For example, host " game " with port
        /// 8080 gives http, host game and :8080, while the same host with port 443 gives https and
        /// :443.
        /// </summary>
        private static string BuildBaseUrl(string serverHost, int listPort)
        {
            string host = (serverHost ?? "").Trim();
            bool https = listPort == 443
                || host.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            if (host.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                Uri parsed;
                if (Uri.TryCreate(host, UriKind.Absolute, out parsed) && !string.IsNullOrEmpty(parsed.Host))
                {
                    host = parsed.Host;
                }
            }
            return (https ? "https" : "http") + "://" + host + ":" + listPort;
        }

        /// <summary>
        /// Sends one request and returns the reply body as a JSON object, or null. statusCode stays
        /// 0 until a response arrives; networkError is set only when no HTTP response was obtained
        /// or an unexpected exception occurred. Callers therefore test networkError first and treat
        /// a null result without networkError as a bad or non-JSON reply. HTTP error statuses
        /// arrive through WebException, and their JSON body is still returned so server error codes
        /// reach the caller.
        /// </summary>
        private static Dictionary<string, object> SendJson(string method, string url, Dictionary<string, object> body,
                                                           string bearerToken, int timeoutMs, out int statusCode, out string networkError)
        {
            statusCode = 0;
            networkError = null;
            JavaScriptSerializer ser = new JavaScriptSerializer();
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method;
                // Timeout bounds getting the response and the request stream, and ReadWriteTimeout
                // bounds reading and writing those streams, so both share one budget.
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.Headers["Cache-Control"] = "no-cache";
                if (!string.IsNullOrWhiteSpace(bearerToken))
                {
                    // Trimmed before use, so whitespace around a stored token never reaches the
                    // header.
                    req.Headers["Authorization"] = "Bearer " + bearerToken.Trim();
                }
                // GET calls pass a null body and send no content; any non-null body, even an empty
                // one, is sent as a JSON object.
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(ser.Serialize(body));
                    req.ContentType = "application/json; charset=utf-8";
                    // Set to the UTF-8 byte count, not the character count; the two differ for
                    // non-ASCII usernames or passwords.
                    req.ContentLength = data.Length;
                    using (Stream stream = req.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    statusCode = (int)resp.StatusCode;
                    return DeserializeDict(ser, ReadResponseString(resp));
                }
            }
            catch (WebException ex)
            {
                // 4xx and 5xx replies raise WebException with the response attached, while
                // timeouts and connection failures carry no response.
                HttpWebResponse errResp = ex.Response as HttpWebResponse;
                if (errResp != null)
                {
                    using (errResp)
                    {
                        statusCode = (int)errResp.StatusCode;
                        Dictionary<string, object> errDict = DeserializeDict(ser, ReadResponseString(errResp));
                        // An error reply whose body is not a JSON object yields null with the HTTP
                        // status kept, which callers report as bad_response.
                        if (errDict != null) return errDict;
                    }
                    return null;
                }
                networkError = "无法连接到认证服务器，请检查网络或服务器状态 (" + ex.Message + ")";
                return null;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a malformed address rejected by WebRequest.Create, is
                // also reported through networkError rather than thrown.
                networkError = "请求认证服务异常：" + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Returns an empty string when the body stream is missing or reading fails, which
        /// DeserializeDict then turns into null.
        /// </summary>
        private static string ReadResponseString(HttpWebResponse resp)
        {
            try
            {
                using (Stream stream = resp.GetResponseStream())
                {
                    if (stream == null) return "";
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Null means there is no usable JSON object: the text is blank or the serializer cannot
        /// map it to a dictionary.
        /// </summary>
        private static Dictionary<string, object> DeserializeDict(JavaScriptSerializer ser, string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            try
            {
                return ser.Deserialize<Dictionary<string, object>>(text);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Missing keys and JSON nulls read as the empty string; numbers and booleans come back
        /// through ToString.
        /// </summary>
        private static string GetStr(Dictionary<string, object> dict, string key)
        {
            object val;
            if (dict != null && dict.TryGetValue(key, out val) && val != null)
            {
                return val.ToString();
            }
            return "";
        }

        /// <summary>
        /// Accepts JSON true and false, and also strings that bool.TryParse understands, such as
        /// "true"; 1, 0 and anything else read as false.
        /// </summary>
        private static bool GetBool(Dictionary<string, object> dict, string key)
        {
            object val;
            bool b;
            if (dict != null && dict.TryGetValue(key, out val) && val != null && bool.TryParse(val.ToString(), out b))
            {
                return b;
            }
            return false;
        }

        /// <summary>
        /// Values go through ToString, so an integer beyond int range or a fraction such as 2.5
        /// reads as 0, as does a missing key.
        /// </summary>
        private static int GetInt(Dictionary<string, object> dict, string key)
        {
            object val;
            int i;
            if (dict != null && dict.TryGetValue(key, out val) && val != null && int.TryParse(val.ToString(), out i))
            {
                return i;
            }
            return 0;
        }

        /// <summary>
        /// Skips list entries that are not JSON objects and returns an empty list, never null, when
        /// roles is absent or not a list.
        /// </summary>
        private static List<AuthRoleInfo> ParseRoles(Dictionary<string, object> dict)
        {
            List<AuthRoleInfo> result = new List<AuthRoleInfo>();
            object val;
            if (dict == null || !dict.TryGetValue("roles", out val) || !(val is IList)) return result;
            foreach (object item in (IList)val)
            {
                Dictionary<string, object> map = item as Dictionary<string, object>;
                if (map != null)
                {
                    result.Add(new AuthRoleInfo
                    {
                        PlayerId = GetStr(map, "player_id"),
                        Name = GetStr(map, "name"),
                        SceneId = GetInt(map, "scene_id")
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// 获取认证服务配置（是否开启账号系统 / 是否强制登录）
        /// </summary>
        public static AuthConfigResult GetConfig(string serverHost, int listPort)
        {
            // Uses a short 3.5 s timeout and sends no body; a reply without a JSON object, such as
            // an error status with a non-JSON body, gives a fixed message in Error and Ok false.
            AuthConfigResult result = new AuthConfigResult();
            int status;
            string netErr;
            Dictionary<string, object> dict = SendJson("GET",
                BuildBaseUrl(serverHost, listPort) + "/api/auth/config", null, null, 3500, out status, out netErr);
            if (netErr != null) { result.Error = netErr; return result; }
            if (dict == null)
            {
                result.Error = "服务端暂未开启账号认证接口";
                return result;
            }
            // All four flags default to false when the server omits them.
            result.Ok = GetBool(dict, "ok");
            result.AuthEnabled = GetBool(dict, "auth_enabled");
            result.RequireAuth = GetBool(dict, "require_auth");
            result.InviteRequired = GetBool(dict, "invite_required");
            result.Error = GetStr(dict, "error");
            return result;
        }

        /// <summary>
        /// 检查账号是否存在及其角色名
        /// </summary>
        public static AuthCheckResult CheckAccount(string serverHost, int listPort, string username)
        {
            AuthCheckResult result = new AuthCheckResult();
            int status;
            string netErr;
            // A null username is sent as an empty string, so the key is always present in the
            // request.
            Dictionary<string, object> req = new Dictionary<string, object> { { "username", username ?? "" } };
            Dictionary<string, object> dict = SendJson("POST",
                BuildBaseUrl(serverHost, listPort) + "/api/auth/check", req, null, 4500, out status, out netErr);
            if (netErr != null) { result.Error = netErr; result.Code = "network_error"; return result; }
            if (dict == null)
            {
                result.Error = "服务器响应格式异常 (HTTP " + status + ")";
                result.Code = "bad_response";
                return result;
            }
            result.Ok = GetBool(dict, "ok");
            result.Status = GetStr(dict, "status");
            result.Username = GetStr(dict, "username");
            result.RoleCount = GetInt(dict, "role_count");
            result.InviteRequired = GetBool(dict, "invite_required");
            result.Code = GetStr(dict, "code");
            result.Error = GetStr(dict, "error");
            object names;
            // For role_names of "  A ", "" and null, the list becomes just "A".
            if (dict.TryGetValue("role_names", out names) && names is IList)
            {
                foreach (object item in (IList)names)
                {
                    if (item != null && !string.IsNullOrWhiteSpace(item.ToString()))
                    {
                        result.RoleNames.Add(item.ToString().Trim());
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Maps a reply for every session call. A network error takes precedence; next, a missing
        /// JSON object gives bad_response with the HTTP status in the message; otherwise each field
        /// is copied from the server with empty or false defaults.
        /// </summary>
        private static AuthSessionResult ParseSession(Dictionary<string, object> dict, int status, string netErr)
        {
            AuthSessionResult result = new AuthSessionResult();
            if (netErr != null) { result.Error = netErr; result.Code = "network_error"; return result; }
            if (dict == null)
            {
                result.Error = "认证服务未返回有效数据 (HTTP " + status + ")";
                result.Code = "bad_response";
                return result;
            }
            result.Ok = GetBool(dict, "ok");
            result.Username = GetStr(dict, "username");
            result.SessionToken = GetStr(dict, "session_token");
            result.ClaimedLegacy = GetBool(dict, "claimed_legacy");
            result.CreatedAt = GetStr(dict, "created_at");
            result.LastLoginAt = GetStr(dict, "last_login_at");
            result.Roles = ParseRoles(dict);
            result.Code = GetStr(dict, "code");
            result.Error = GetStr(dict, "error");
            result.Message = GetStr(dict, "message");
            return result;
        }

        /// <summary>
        /// Sends username and password as JSON with a 6 s timeout and no bearer token; nulls become
        /// empty strings.
        /// </summary>
        public static AuthSessionResult Login(string serverHost, int listPort, string username, string password)
        {
            int status;
            string netErr;
            Dictionary<string, object> req = new Dictionary<string, object>
            {
                { "username", username ?? "" }, { "password", password ?? "" }
            };
            Dictionary<string, object> dict = SendJson("POST",
                BuildBaseUrl(serverHost, listPort) + "/api/auth/login", req, null, 6000, out status, out netErr);
            return ParseSession(dict, status, netErr);
        }

        /// <summary>
        /// claim_legacy is sent as a JSON boolean, and invite_code as an empty string when none is
        /// given; the reply is mapped by ParseSession, as for login.
        /// </summary>
        public static AuthSessionResult Register(string serverHost, int listPort, string username, string password,
                                                 string inviteCode, bool claimLegacy)
        {
            int status;
            string netErr;
            Dictionary<string, object> req = new Dictionary<string, object>
            {
                { "username", username ?? "" }, { "password", password ?? "" },
                { "invite_code", inviteCode ?? "" }, { "claim_legacy", claimLegacy }
            };
            Dictionary<string, object> dict = SendJson("POST",
                BuildBaseUrl(serverHost, listPort) + "/api/auth/register", req, null, 6000, out status, out netErr);
            return ParseSession(dict, status, netErr);
        }

        /// <summary>
        /// 老玩家认领
        /// </summary>
        public static AuthSessionResult ClaimLegacy(string serverHost, int listPort, string username, string password)
        {
            int status;
            string netErr;
            Dictionary<string, object> req = new Dictionary<string, object>
            {
                { "username", username ?? "" }, { "password", password ?? "" }
            };
            // Same body shape as Login, posted to the claim endpoint.
            Dictionary<string, object> dict = SendJson("POST",
                BuildBaseUrl(serverHost, listPort) + "/api/auth/claim", req, null, 6000, out status, out netErr);
            return ParseSession(dict, status, netErr);
        }

        /// <summary>
        /// Authenticates only with the bearer token and sends no body; the result keeps the token
        /// it was given when the server reports ok but returns none.
        /// </summary>
        public static AuthSessionResult GetMe(string serverHost, int listPort, string sessionToken)
        {
            int status;
            string netErr;
            AuthSessionResult result = ParseSession(SendJson("GET",
                BuildBaseUrl(serverHost, listPort) + "/api/auth/me", null, sessionToken, 4500, out status, out netErr),
                status, netErr);
            if (result.Ok && string.IsNullOrEmpty(result.SessionToken))
            {
                result.SessionToken = sessionToken ?? "";
            }
            return result;
        }

        /// <summary>
        /// Needs the current session token as bearer. Because the reply goes through ParseSession,
        /// a new session_token reaches the caller if the server sends one.
        /// </summary>
        public static AuthSessionResult ChangePassword(string serverHost, int listPort, string sessionToken,
                                                       string oldPassword, string newPassword)
        {
            int status;
            string netErr;
            Dictionary<string, object> req = new Dictionary<string, object>
            {
                { "old_password", oldPassword ?? "" }, { "new_password", newPassword ?? "" }
            };
            Dictionary<string, object> dict = SendJson("POST",
                BuildBaseUrl(serverHost, listPort) + "/api/auth/change-password", req, sessionToken, 6000, out status, out netErr);
            return ParseSession(dict, status, netErr);
        }

        public static AuthTicketResult IssueLaunchTicket(string serverHost, int listPort, string sessionToken)
        {
            AuthTicketResult result = new AuthTicketResult();
            int status;
            string netErr;
            // An empty dictionary serializes to {}, so this POST carries a JSON body and content
            // type, and the session token authenticates it.
            Dictionary<string, object> dict = SendJson("POST",
                BuildBaseUrl(serverHost, listPort) + "/api/auth/launch-ticket", new Dictionary<string, object>(),
                sessionToken, 5000, out status, out netErr);
            // Error handling matches ParseSession, but the fields are mapped onto
            // AuthTicketResult.
            if (netErr != null) { result.Error = netErr; result.Code = "network_error"; return result; }
            if (dict == null)
            {
                result.Error = "获取启动凭证失败 (HTTP " + status + ")";
                result.Code = "bad_response";
                return result;
            }
            result.Ok = GetBool(dict, "ok");
            result.Account = GetStr(dict, "account");
            result.Ticket = GetStr(dict, "ticket");
            result.ExpiresAt = GetStr(dict, "expires_at");
            result.Code = GetStr(dict, "code");
            result.Error = GetStr(dict, "error");
            return result;
        }
    }
}
