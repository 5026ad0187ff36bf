/*
 * Lists the games the hub exposes to administrators and switches a game's public flag, on top of
 * the shared JSON HTTP helper. List and SetPublic check their inputs first, then build the URL
 * from ApiPaths. Problems come back as Ok false with a message in the result object rather than as
 * exceptions. List passes the response body to Parse, which reads the "games" array with
 * JavaScriptSerializer. SetPublic reads the stored "pubblico" and "id" back from the response when
 * they are present and otherwise keeps the values it sent.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace GarsaZo.Core.Http
{
    /// <summary>
    /// One row of the admin games list; Pubblico comes out true when the response omits the field
    /// or sends null (see ToBool).
    /// </summary>
    public sealed class AdminGameItem
    {
        public string Id { get; set; }
        public string Nome { get; set; }
        public bool Pubblico { get; set; }
    }

    /// <summary>
    /// Result of List; Games is set to an array on every path, empty on failure.
    /// </summary>
    public sealed class AdminGamesResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public AdminGameItem[] Games { get; set; }
    }

    /// <summary>
    /// Result of SetPublic; Status and Ok are copied from the helper's result before the error
    /// check, so they are filled on failure too.
    /// </summary>
    public sealed class AdminGameMutateResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public int Status { get; set; }
        public string Id { get; set; }
        public bool Pubblico { get; set; }
    }

    public static class AdminGamesClient
    {
        public static AdminGamesResult List(string hubBase, string token)
        {
            // Games starts as an empty array so that the early returns below still give callers
            // something to iterate.
            var r = new AdminGamesResult { Games = new AdminGameItem[0] };
            // Without a token no request is sent at all.
            if (string.IsNullOrEmpty(token))
            {
                r.Error = "Accedi come amministratore.";
                return r;
            }

            string url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.AdminGames);
            ApiJsonResult api = LauncherHttpClient.SendJson("GET", url, null, token, LauncherHttpClient.JsonTimeoutSeconds);
            if (!api.Ok)
            {
                // Uses a fixed message when the helper returns no error text of its own.
                r.Error = string.IsNullOrEmpty(api.Error) ? "Visibilita' non raggiungibile." : api.Error;
                return r;
            }

            // Ok is set before parsing, so a body that fails to parse still yields Ok true with an
            // empty Games array.
            r.Ok = true;
            r.Games = Parse(api.BodyText);
            return r;
        }

        public static AdminGameMutateResult SetPublic(string hubBase, string token, string gameId, bool pubblico)
        {
            var r = new AdminGameMutateResult();
            // The game id is checked before the token, so an empty id reports an invalid game even
            // when no one is signed in.
            if (string.IsNullOrEmpty(gameId))
            {
                r.Error = "Gioco non valido.";
                return r;
            }
            if (string.IsNullOrEmpty(token))
            {
                r.Error = "Accedi come amministratore.";
                return r;
            }

            string url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.AdminGame(gameId));
            // The body is built by hand; only the literal true or false changes, so nothing needs
            // escaping.
            string body = "{\"pubblico\":" + (pubblico ? "true" : "false") + "}";
            ApiJsonResult api = LauncherHttpClient.SendJson("PATCH", url, body, token, LauncherHttpClient.JsonTimeoutSeconds);
            r.Status = api.Status;
            r.Ok = api.Ok;
            if (!api.Ok)
            {
                r.Error = string.IsNullOrEmpty(api.Error) ? "Aggiornamento non riuscito." : api.Error;
                return r;
            }

            // The requested values are set first so they stand when the body is empty, not a JSON
            // object, or lacks the keys.
            r.Id = gameId;
            r.Pubblico = pubblico;
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var map = ser.DeserializeObject(api.BodyText) as Dictionary<string, object>;
                if (map != null)
                {
                    object po;
                    // Convert.ToBoolean accepts a JSON boolean or the text "true"/"false"; if it
                    // throws, the catch below ends the read, and Id keeps the requested gameId.
                    if (map.TryGetValue("pubblico", out po) && po != null)
                        r.Pubblico = Convert.ToBoolean(po);
                    object idO;
                    if (map.TryGetValue("id", out idO) && idO != null)
                        r.Id = Convert.ToString(idO);
                }
            }
            catch { }
            return r;
        }

        /// <summary>
        /// Returns the "games" entries of a JSON object. The result is empty for null or empty
        /// text, invalid JSON, a non-object root, or a missing or non-enumerable "games" value.
        /// </summary>
        public static AdminGameItem[] Parse(string json)
        {
            var list = new List<AdminGameItem>();
            if (string.IsNullOrEmpty(json)) return list.ToArray();
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var map = ser.DeserializeObject(json) as Dictionary<string, object>;
                if (map == null) return list.ToArray();
                object gamesObj;
                if (!map.TryGetValue("games", out gamesObj) || !(gamesObj is System.Collections.IEnumerable))
                    return list.ToArray();

                // Entries that are not JSON objects are skipped instead of failing the whole list.
                foreach (var item in (System.Collections.IEnumerable)gamesObj)
                {
                    var d = item as Dictionary<string, object>;
                    if (d == null) continue;
                    var g = new AdminGameItem
                    {
                        Id = Str(d, "id"),
                        Nome = Str(d, "nome"),
                        Pubblico = ToBool(d, "pubblico")
                    };
                    list.Add(g);
                }
            }
            catch { }
            return list.ToArray();
        }

        /// <summary>
        /// A missing or null key gives an empty string, never null.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return "";
            return Convert.ToString(v);
        }

        /// <summary>
        /// A missing or null value counts as true here, unlike AdminUsersClient.ToBool, which
        /// defaults to false. Numbers are true when non-zero, so 0 gives false and "1" gives true.
        /// The text "true"/"false" is parsed case-insensitively, and anything else gives false.
        /// </summary>
        private static bool ToBool(Dictionary<string, object> d, string key)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return true;
            if (v is bool) return (bool)v;
            int n;
            if (int.TryParse(Convert.ToString(v), out n)) return n != 0;
            bool b;
            return bool.TryParse(Convert.ToString(v), out b) && b;
        }
    }
}
