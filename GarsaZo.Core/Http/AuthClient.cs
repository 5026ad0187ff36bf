/*
 * Talks to the hub's authentication endpoints and turns each reply into an AuthResult. Login and
 * Register share PostAuth. PostAuth validates the input locally, builds the JSON body by hand with
 * JsonStr and sends it through LauncherHttpClient.SendJson, and ParseAuthBody reads a successful
 * reply. Validation and parse failures are reported through Error, with Ok left false. SaveSession
 * stores a result through ConfigSessionStore only when Ok is true, and ClearSession writes an
 * empty session to the same config path.
 */
using System;
using System.Text;
using GarsaZo.Core.Accounts;
using GarsaZo.Core.IO;

namespace GarsaZo.Core.Http
{
    /// <summary>
    /// Ok is true only when ParseAuthBody found a token that AccountValidators.HasSessionToken
    /// accepts, or, for ForgotPassword, when the request itself succeeded. Otherwise Error holds
    /// the message to show.
    /// </summary>
    public sealed class AuthResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public string Token { get; set; }
        public string Email { get; set; }
        public string Nickname { get; set; }
        /// <summary>
        /// Stays false unless the user object carries isAdmin or is_admin in a form ParseAuthBody
        /// can read.
        /// </summary>
        public bool IsAdmin { get; set; }
    }

    public static class AuthClient
    {
        /// <summary>
        /// Login and Register differ only in the path and the nickname. PostAuth picks its
        /// validation rules by comparing the path with ApiPaths.AuthRegister.
        /// </summary>
        public static AuthResult Login(string hubBase, string email, string password)
        {
            return PostAuth(hubBase, ApiPaths.AuthLogin, email, password, null);
        }

        /// <summary>
        /// Only this path validates and sends the nickname. The password must also pass
        /// StrongPasswordMessage instead of the plain IsPasswordValid check used for login.
        /// </summary>
        public static AuthResult Register(string hubBase, string email, string password, string nickname)
        {
            return PostAuth(hubBase, ApiPaths.AuthRegister, email, password, nickname);
        }

        /// <summary>
        /// A missing base URL or token returns without sending anything. The SendJson result is
        /// discarded, so the caller learns nothing about whether the hub accepted the logout.
        /// </summary>
        public static void Logout(string hubBase, string token)
        {
            if (string.IsNullOrEmpty(hubBase) || string.IsNullOrEmpty(token))
            {
                return;
            }

            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.AuthLogout);
            LauncherHttpClient.SendJson("POST", url, "{}", token, timeoutSec: LauncherHttpClient.JsonTimeoutSeconds);
        }

        public static AuthResult ForgotPassword(string hubBase, string email)
        {
            var result = new AuthResult();
            if (!AccountValidators.IsEmailValid(email))
            {
                result.Error = "Inserisci un indirizzo email valido.";
                return result;
            }

            var url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.AuthPasswordForgot);
            // The email is trimmed and lowercased the same way PostAuth does before it is sent.
            var body = "{\"email\":" + JsonStr(email.Trim().ToLowerInvariant()) + "}";
            var r = LauncherHttpClient.SendJson("POST", url, body, null, timeoutSec: LauncherHttpClient.JsonTimeoutSeconds);
            result.Ok = r.Ok;
            // Ok mirrors only the HTTP outcome. The reply body is not read.
            result.Error = r.Ok ? null : (string.IsNullOrEmpty(r.Error) ? "Richiesta non riuscita." : r.Error);
            return result;
        }

        /// <summary>
        /// The checks run in a fixed order: email first, then either nickname and strong password
        /// for registration or the basic password rule for login. The first failure returns before
        /// any request is made.
        /// </summary>
        static AuthResult PostAuth(string hubBase, string path, string email, string password, string nickname)
        {
            var result = new AuthResult();
            if (!AccountValidators.IsEmailValid(email))
            {
                result.Error = "Inserisci un indirizzo email valido.";
                return result;
            }

            bool isRegister = path == ApiPaths.AuthRegister;
            if (isRegister)
            {
                if (!AccountValidators.IsNicknameValid(nickname))
                {
                    result.Error = "Inserisci un nickname di almeno 3 caratteri.";
                    return result;
                }

                // A non-null value is the error to show. Null lets registration continue.
                var strongErr = AccountValidators.StrongPasswordMessage(password);
                if (strongErr != null)
                {
                    result.Error = strongErr;
                    return result;
                }
            }
            else if (!AccountValidators.IsPasswordValid(password))
            {
                result.Error = "La password deve avere almeno 8 caratteri.";
                return result;
            }

            var url = LauncherHttpClient.CombineUrl(hubBase, path);
            var sb = new StringBuilder();
            sb.Append("{\"email\":");
            sb.Append(JsonStr((email ?? "").Trim().ToLowerInvariant()));
            sb.Append(",\"password\":");
            // The password is sent exactly as given, without trimming, while the email and
            // nickname are trimmed.
            sb.Append(JsonStr(password ?? ""));
            if (isRegister)
            {
                sb.Append(",\"nickname\":");
                sb.Append(JsonStr((nickname ?? "").Trim()));
            }

            sb.Append("}");

            var r = LauncherHttpClient.SendJson("POST", url, sb.ToString(), null, timeoutSec: LauncherHttpClient.JsonTimeoutSeconds);
            if (!r.Ok)
            {
                result.Error = string.IsNullOrEmpty(r.Error) ? "Accesso non riuscito." : r.Error;
                return result;
            }

            // A reply that succeeds at the HTTP level can still fail here, for example when it has
            // no token.
            return ParseAuthBody(r.BodyText);
        }

        /// <summary>
        /// Expects a JSON object with a token and an optional user object. Malformed JSON lands in
        /// the catch and yields the invalid-reply message.
        /// </summary>
        public static AuthResult ParseAuthBody(string json)
        {
            var result = new AuthResult();
            if (string.IsNullOrEmpty(json))
            {
                result.Error = "Risposta vuota.";
                return result;
            }

            try
            {
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                var root = ser.DeserializeObject(json) as System.Collections.Generic.Dictionary<string, object>;
                if (root == null)
                {
                    result.Error = "Risposta non valida.";
                    return result;
                }

                object tok;
                // A missing or null token counts as a refusal. Error text that LauncherHttpClient
                // can extract from the body is preferred over the fixed fallback.
                if (!root.TryGetValue("token", out tok) || tok == null)
                {
                    result.Error = LauncherHttpClient.TryExtractJsonError(json);
                    if (string.IsNullOrEmpty(result.Error))
                    {
                        result.Error = "Accesso non riuscito.";
                    }

                    return result;
                }

                result.Token = Convert.ToString(tok);

                object userObj;
                if (root.TryGetValue("user", out userObj))
                {
                    var u = userObj as System.Collections.Generic.Dictionary<string, object>;
                    if (u != null)
                    {
                        object em;
                        if (u.TryGetValue("email", out em))
                        {
                            result.Email = Convert.ToString(em);
                        }

                        object nn;
                        if (u.TryGetValue("nickname", out nn))
                        {
                            result.Nickname = Convert.ToString(nn);
                        }

                        object ia;
                        // isAdmin is tried first, and is_admin only when isAdmin is absent. A bool
                        // is used directly. Otherwise the text is read as an integer, where any
                        // non-zero value is true (1 gives true, 0 gives false), and then as a
                        // bool. A value matching neither, such as yes, leaves IsAdmin false.
                        if (u.TryGetValue("isAdmin", out ia) || u.TryGetValue("is_admin", out ia))
                        {
                            if (ia is bool)
                            {
                                result.IsAdmin = (bool)ia;
                            }
                            else if (ia != null)
                            {
                                int ij;
                                if (int.TryParse(Convert.ToString(ia), out ij))
                                {
                                    result.IsAdmin = ij != 0;
                                }
                                else
                                {
                                    bool ib;
                                    if (bool.TryParse(Convert.ToString(ia), out ib))
                                    {
                                        result.IsAdmin = ib;
                                    }
                                }
                            }
                        }
                    }
                }

                // Runs even when the reply had no user object, in which case DisplayNickname
                // receives a null nickname.
                result.Nickname = AccountValidators.DisplayNickname(result.Nickname, result.IsAdmin);
                // The token read above can still be rejected by HasSessionToken, which then turns
                // the result into the missing-token error.
                result.Ok = AccountValidators.HasSessionToken(result.Token);
                if (!result.Ok)
                {
                    result.Error = "Token mancante.";
                }
            }
            catch
            {
                result.Error = "Risposta non valida.";
            }

            return result;
        }

        /// <summary>
        /// Only successful results are stored. A null Email or Nickname is written as an empty
        /// string.
        /// </summary>
        public static void SaveSession(string configPath, AuthResult auth)
        {
            if (auth == null || !auth.Ok)
            {
                return;
            }

            ConfigSessionStore.WriteSession(configPath, new AccountSession
            {
                Token = auth.Token,
                Email = auth.Email ?? string.Empty,
                Admin = auth.IsAdmin,
                Nickname = auth.Nickname ?? string.Empty
            });
        }

        /// <summary>
        /// Hands WriteSession a newly constructed AccountSession with no properties set.
        /// </summary>
        public static void ClearSession(string configPath)
        {
            ConfigSessionStore.WriteSession(configPath, new AccountSession());
        }

        /// <summary>
        /// Only backslashes and double quotes are escaped. Backslashes are doubled first so that
        /// the backslash added before a quote is not doubled again: the input a"b becomes "a\"b". A
        /// null input becomes "".
        /// </summary>
        static string JsonStr(string s)
        {
            if (s == null)
            {
                s = "";
            }

            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
