/*
 * Fetches the user list for administrators and deletes a user by numeric id through the shared
 * JSON HTTP helper. Results report Ok and an error message instead of throwing. Parse reads the
 * "users" array leniently: missing or malformed fields become "", 0 or false rather than errors,
 * and non-object entries are dropped.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace GarsaZo.Core.Http
{
    /// <summary>
    /// One user row; the counters are 0 whenever the field is missing or not an integer within int
    /// range.
    /// </summary>
    public sealed class AdminUserItem
    {
        public int Id { get; set; }
        public string Email { get; set; }
        public string Nickname { get; set; }
        public bool IsAdmin { get; set; }
        public int Points { get; set; }
        public int Segnalazioni { get; set; }
        public int Sistemate { get; set; }
        public int Richieste { get; set; }
        public int Voti { get; set; }
    }

    public sealed class AdminUsersResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public AdminUserItem[] Users { get; set; }
    }

    /// <summary>
    /// Result of Delete; Status and Ok copy the helper's result whether or not the call succeeded.
    /// </summary>
    public sealed class AdminUserMutateResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public int Status { get; set; }
    }

    public static class AdminUsersClient
    {
        public static AdminUsersResult List(string hubBase, string token)
        {
            AdminUsersResult r = new AdminUsersResult();
            r.Users = new AdminUserItem[0];
            // No request is sent without a token; Users is already an empty array at this point.
            if (string.IsNullOrEmpty(token))
            {
                r.Error = "Accedi come amministratore.";
                return r;
            }

            string url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.AdminUsers);
            ApiJsonResult api = LauncherHttpClient.SendJson("GET", url, null, token, LauncherHttpClient.JsonTimeoutSeconds);
            if (!api.Ok)
            {
                r.Error = string.IsNullOrEmpty(api.Error) ? "Utenti non raggiungibili." : api.Error;
                return r;
            }

            // Ok is true even if the body then parses to no users.
            r.Ok = true;
            r.Users = Parse(api.BodyText);
            return r;
        }

        /// <summary>
        /// Only the id is validated, and it must be positive; the token is passed to the helper as
        /// given.
        /// </summary>
        public static AdminUserMutateResult Delete(string hubBase, string token, int userId)
        {
            AdminUserMutateResult r = new AdminUserMutateResult();
            if (userId <= 0)
            {
                r.Error = "Utente non valido.";
                return r;
            }

            // The numeric id is appended directly to the users route; an integer needs no
            // escaping.
            string url = LauncherHttpClient.CombineUrl(hubBase,
                ApiPaths.AdminUsers + "/" + userId.ToString());
            ApiJsonResult api = LauncherHttpClient.SendJson("DELETE", url, null, token, LauncherHttpClient.JsonTimeoutSeconds);
            r.Status = api.Status;
            r.Ok = api.Ok;
            // Error is null on success, and otherwise the helper's text or a fixed fallback.
            r.Error = api.Ok ? null : (string.IsNullOrEmpty(api.Error) ? "Eliminazione non riuscita." : api.Error);
            return r;
        }

        public static AdminUserItem[] Parse(string json)
        {
            var list = new List<AdminUserItem>();
            if (string.IsNullOrEmpty(json)) return list.ToArray();
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var map = ser.DeserializeObject(json) as Dictionary<string, object>;
                if (map == null) return list.ToArray();
                object usersObj;
                if (!map.TryGetValue("users", out usersObj) || !(usersObj is System.Collections.IEnumerable))
                    return list.ToArray();

                foreach (var item in (System.Collections.IEnumerable)usersObj)
                {
                    var d = item as Dictionary<string, object>;
                    if (d == null) continue;
                    var u = new AdminUserItem();
                    u.Id = ToInt(d, "id");
                    u.Email = Str(d, "email");
                    u.Nickname = Str(d, "nickname");
                    // Both spellings of the admin flag are read, and the user is an admin if
                    // either is truthy.
                    u.IsAdmin = ToBool(d, "isAdmin") || ToBool(d, "is_admin");
                    u.Points = ToInt(d, "points");
                    u.Segnalazioni = ToInt(d, "segnalazioni");
                    u.Sistemate = ToInt(d, "sistemate");
                    u.Richieste = ToInt(d, "richieste");
                    u.Voti = ToInt(d, "voti");
                    list.Add(u);
                }
            }
            catch { }
            return list.ToArray();
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return "";
            return Convert.ToString(v);
        }

        /// <summary>
        /// Parses the value's text form, so 12 and "12" both give 12. A value of 3.5 gives "3.5",
        /// which fails to parse and yields 0, and 3000000000 overflows int and also yields 0.
        /// </summary>
        private static int ToInt(Dictionary<string, object> d, string key)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return 0;
            int n;
            return int.TryParse(Convert.ToString(v), out n) ? n : 0;
        }

        /// <summary>
        /// Same rules as AdminGamesClient.ToBool, except that a missing or null value gives false.
        /// </summary>
        private static bool ToBool(Dictionary<string, object> d, string key)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return false;
            if (v is bool) return (bool)v;
            int n;
            if (int.TryParse(Convert.ToString(v), out n)) return n != 0;
            bool b;
            return bool.TryParse(Convert.ToString(v), out b) && b;
        }
    }
}
