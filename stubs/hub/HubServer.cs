// Part of the small working replacement of the hub for tests and local runs: the HTTP loop, the
// route table, requests and responses, the users and tokens, and the activity log.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace GarsaZo.Hub
{
    /// <summary>Settings from the command line (see Program).</summary>
    public sealed class HubSettings
    {
        public string Url { get; set; } = "http://127.0.0.1:5087/";
        public string DataDir { get; set; } = "";
        public List<string> AdminEmails { get; set; } = new List<string>();
        public byte[] SignSeed { get; set; }
        public string KeyId { get; set; } = "";
    }

    /// <summary>Thrown by handlers and helpers; the loop turns it into {"error":"..."}.</summary>
    public sealed class HubError : Exception
    {
        public int Status { get; private set; }

        public HubError(int status, string message) : base(message)
        {
            Status = status;
        }
    }

    public sealed class HubUser
    {
        public int Id { get; set; }
        public string Email { get; set; } = "";
        public string Nickname { get; set; } = "";
        public string Password { get; set; } = "";
        public bool IsAdmin { get; set; }
        public byte[] Avatar { get; set; }
        public string AvatarContentType { get; set; } = "";
        public DateTime Created { get; set; } = DateTime.UtcNow;
    }

    /// <summary>One thing a user did, read by the leaderboard and the community pages.</summary>
    public sealed class HubActivity
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string Kind { get; set; } = "";
        public string GameId { get; set; } = "";
        public string Text { get; set; } = "";
        public int Points { get; set; }
        public DateTime At { get; set; } = DateTime.UtcNow;
    }

    /// <summary>One part of a multipart/form-data body.</summary>
    public sealed class HubPart
    {
        public string Name { get; set; } = "";
        public string FileName { get; set; } = "";
        public string ContentType { get; set; } = "";
        public byte[] Data { get; set; } = new byte[0];
    }

    public sealed class HubRequest
    {
        private readonly HttpListenerRequest _raw;
        private readonly Dictionary<string, string> _params;
        private Dictionary<string, object> _json;
        private List<HubPart> _parts;

        public HubRequest(HttpListenerRequest raw, Dictionary<string, string> pathParams, byte[] body)
        {
            _raw = raw;
            _params = pathParams;
            Body = body ?? new byte[0];
        }

        public byte[] Body { get; private set; }

        public string Param(string name)
        {
            string v;
            return _params.TryGetValue(name, out v) ? v : "";
        }

        public string Query(string name)
        {
            return _raw.QueryString[name] ?? "";
        }

        public string Header(string name)
        {
            return _raw.Headers[name] ?? "";
        }

        public string Token
        {
            get
            {
                string h = Header("Authorization").Trim();
                if (!h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return "";
                return h.Substring(7).Trim();
            }
        }

        /// <summary>
        /// The body as a JSON object, parsed leniently (the client may send raw control characters
        /// inside strings); empty when there is no body or it is not an object.
        /// </summary>
        public Dictionary<string, object> Json
        {
            get
            {
                if (_json != null) return _json;
                _json = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                if (Body.Length == 0 || IsMultipart) return _json;
                string text = Encoding.UTF8.GetString(Body);
                StringBuilder clean = new StringBuilder(text.Length);
                bool inString = false, escaped = false;
                foreach (char c in text)
                {
                    if (inString && c < ' ')
                    {
                        clean.Append(c == '\n' ? "\\n" : c == '\r' ? "\\r" : c == '\t' ? "\\t" : "\\u" + ((int)c).ToString("x4"));
                        escaped = false;
                        continue;
                    }
                    clean.Append(c);
                    if (escaped) escaped = false;
                    else if (c == '\\' && inString) escaped = true;
                    else if (c == '"') inString = !inString;
                }
                try
                {
                    JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    Dictionary<string, object> parsed = js.DeserializeObject(clean.ToString()) as Dictionary<string, object>;
                    if (parsed != null)
                        foreach (KeyValuePair<string, object> kv in parsed) _json[kv.Key] = kv.Value;
                }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
                return _json;
            }
        }

        /// <summary>A string member of the JSON body (numbers and bools as text), "" when missing.</summary>
        public string JsonString(string key)
        {
            object v;
            if (!Json.TryGetValue(key, out v) || v == null) return "";
            if (v is bool) return (bool)v ? "true" : "false";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public bool IsMultipart
        {
            get { return (Header("Content-Type")).StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>The named part of a multipart body, or null.</summary>
        public HubPart Part(string name)
        {
            foreach (HubPart p in Parts)
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        /// <summary>The named multipart field as UTF-8 text, "" when missing.</summary>
        public string Field(string name)
        {
            HubPart p = Part(name);
            return p == null ? "" : Encoding.UTF8.GetString(p.Data);
        }

        private List<HubPart> Parts
        {
            get
            {
                if (_parts == null) _parts = Multipart.Parse(Header("Content-Type"), Body);
                return _parts;
            }
        }
    }

    public sealed class HubResponse
    {
        public int Status { get; set; }
        public byte[] Data { get; set; } = new byte[0];
        public string ContentType { get; set; } = "";

        public static HubResponse Json(int status, object value)
        {
            return new HubResponse
            {
                Status = status,
                Data = Encoding.UTF8.GetBytes(JsonText.Write(value)),
                ContentType = "application/json; charset=utf-8"
            };
        }

        public static HubResponse Error(int status, string message)
        {
            Dictionary<string, object> o = new Dictionary<string, object>();
            o["error"] = message ?? "";
            return Json(status, o);
        }

        public static HubResponse Bytes(int status, byte[] data, string contentType)
        {
            return new HubResponse { Status = status, Data = data ?? new byte[0], ContentType = contentType ?? "application/octet-stream" };
        }
    }

    public sealed partial class HubServer : IDisposable
    {
        private sealed class Route
        {
            public string Method { get; set; }
            public string[] Segments { get; set; }
            public Func<HubRequest, HubResponse> Handler { get; set; }
        }

        private readonly HubSettings _settings;
        private readonly List<Route> _routes = new List<Route>();
        private readonly HttpListener _listener = new HttpListener();
        private Thread _loop;

        /// <summary>The one lock for all the state below and the state of the part-2 files.</summary>
        private readonly object _sync = new object();
        private readonly Dictionary<int, HubUser> _users = new Dictionary<int, HubUser>();
        private readonly Dictionary<string, int> _tokens = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly List<HubActivity> _activity = new List<HubActivity>();
        private int _nextUserId = 1;
        private int _nextActivityId = 1;

        public HubServer(HubSettings settings)
        {
            _settings = settings;
            MapPart1();
            MapPart2();
        }

        /// <summary>Pattern segments in braces are parameters, e.g. "/api/v1/reports/{id}".</summary>
        public void Map(string method, string pattern, Func<HubRequest, HubResponse> handler)
        {
            _routes.Add(new Route
            {
                Method = method.ToUpperInvariant(),
                Segments = pattern.Trim('/').Split('/'),
                Handler = handler
            });
        }

        public void Start()
        {
            string prefix = _settings.Url.EndsWith("/", StringComparison.Ordinal) ? _settings.Url : _settings.Url + "/";
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            _loop = new Thread(Loop) { IsBackground = true, Name = "hub" };
            _loop.Start();
        }

        public void Dispose()
        {
            try { _listener.Stop(); } catch (ObjectDisposedException) { }
            try { _listener.Close(); } catch (ObjectDisposedException) { }
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                catch (InvalidOperationException) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        private void Serve(HttpListenerContext ctx)
        {
            HubResponse res;
            try
            {
                res = Dispatch(ctx.Request);
            }
            catch (HubError e)
            {
                res = HubResponse.Error(e.Status, e.Message);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                res = HubResponse.Error(500, "Errore interno del server.");
            }
            try
            {
                ctx.Response.StatusCode = res.Status;
                if (res.ContentType.Length > 0) ctx.Response.ContentType = res.ContentType;
                ctx.Response.ContentLength64 = res.Data.Length;
                if (res.Data.Length > 0) ctx.Response.OutputStream.Write(res.Data, 0, res.Data.Length);
                ctx.Response.OutputStream.Close();
            }
            catch (HttpListenerException) { }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        private HubResponse Dispatch(HttpListenerRequest raw)
        {
            string path = raw.Url.AbsolutePath;
            string[] segs = path.Trim('/').Split('/');
            bool pathKnown = false;
            foreach (Route r in _routes)
            {
                Dictionary<string, string> pars = Match(r.Segments, segs);
                if (pars == null) continue;
                pathKnown = true;
                if (r.Method != raw.HttpMethod.ToUpperInvariant()) continue;
                byte[] body;
                using (MemoryStream ms = new MemoryStream())
                {
                    raw.InputStream.CopyTo(ms);
                    body = ms.ToArray();
                }
                return r.Handler(new HubRequest(raw, pars, body));
            }
            return pathKnown ? HubResponse.Error(405, "Metodo non consentito.") : HubResponse.Error(404, "Risorsa non trovata.");
        }

        private static Dictionary<string, string> Match(string[] pattern, string[] segs)
        {
            if (pattern.Length != segs.Length) return null;
            Dictionary<string, string> pars = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; i < pattern.Length; i++)
            {
                string p = pattern[i];
                if (p.Length > 2 && p[0] == '{' && p[p.Length - 1] == '}')
                {
                    if (segs[i].Length == 0) return null;
                    pars[p.Substring(1, p.Length - 2)] = Uri.UnescapeDataString(segs[i]);
                }
                else if (!string.Equals(p, segs[i], StringComparison.Ordinal))
                    return null;
            }
            return pars;
        }

        // ---- auth helpers ----

        /// <summary>The signed-in user, or null when the token is missing or unknown.</summary>
        public HubUser OptionalUser(HubRequest r)
        {
            string token = r.Token;
            if (token.Length == 0) return null;
            lock (_sync)
            {
                int id;
                HubUser u;
                if (_tokens.TryGetValue(token, out id) && _users.TryGetValue(id, out u)) return u;
                return null;
            }
        }

        /// <summary>401 only here: a missing or unknown token (the client then logs the user out).</summary>
        public HubUser RequireUser(HubRequest r)
        {
            HubUser u = OptionalUser(r);
            if (u == null) throw new HubError(401, "Sessione scaduta o non valida. Accedi di nuovo.");
            return u;
        }

        public HubUser RequireAdmin(HubRequest r)
        {
            HubUser u = RequireUser(r);
            if (!u.IsAdmin) throw new HubError(403, "Solo gli amministratori possono farlo.");
            return u;
        }

        /// <summary>
        /// Logs what a user did (a report sent, a request created, a vote, ...); the leaderboard
        /// score is the sum of the points logged.
        /// </summary>
        public void RecordActivity(int userId, string kind, string gameId, string text, int points = 0)
        {
            lock (_sync)
            {
                _activity.Add(new HubActivity
                {
                    Id = _nextActivityId++,
                    UserId = userId,
                    Kind = kind ?? "",
                    GameId = gameId ?? "",
                    Text = text ?? "",
                    Points = points
                });
            }
        }
    }

    /// <summary>JSON text with raw UTF-8 (no \uXXXX for non-ASCII) and integers as integers.</summary>
    public static class JsonText
    {
        public static string Write(object value)
        {
            StringBuilder sb = new StringBuilder();
            WriteValue(sb, value);
            return sb.ToString();
        }

        private static void WriteValue(StringBuilder sb, object v)
        {
            if (v == null) { sb.Append("null"); return; }
            if (v is string) { WriteString(sb, (string)v); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            if (v is int || v is long || v is short || v is byte || v is uint || v is ulong)
            {
                sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
                return;
            }
            if (v is double || v is float || v is decimal)
            {
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                if (d == Math.Floor(d) && Math.Abs(d) < 1e15) sb.Append(((long)d).ToString(CultureInfo.InvariantCulture));
                else sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            if (v is DateTime)
            {
                WriteString(sb, ((DateTime)v).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
                return;
            }
            IDictionary dict = v as IDictionary;
            if (dict != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry e in dict)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, Convert.ToString(e.Key, CultureInfo.InvariantCulture));
                    sb.Append(':');
                    WriteValue(sb, e.Value);
                }
                sb.Append('}');
                return;
            }
            IEnumerable list = v as IEnumerable;
            if (list != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object item in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteValue(sb, item);
                }
                sb.Append(']');
                return;
            }
            WriteString(sb, Convert.ToString(v, CultureInfo.InvariantCulture));
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }

    /// <summary>multipart/form-data: quoted or bare boundary and parameters, filename* ignored.</summary>
    internal static class Multipart
    {
        public static List<HubPart> Parse(string contentType, byte[] body)
        {
            List<HubPart> parts = new List<HubPart>();
            string boundary = HeaderParam(contentType, "boundary");
            if (boundary.Length == 0 || body == null) return parts;
            byte[] delim = Encoding.ASCII.GetBytes("--" + boundary);
            int pos = IndexOf(body, delim, 0);
            while (pos >= 0)
            {
                int start = pos + delim.Length;
                if (start + 1 < body.Length && body[start] == '-' && body[start + 1] == '-') break;
                start = SkipCrLf(body, start);
                int next = IndexOf(body, delim, start);
                if (next < 0) break;
                int end = next;
                if (end >= 2 && body[end - 2] == '\r' && body[end - 1] == '\n') end -= 2;
                byte[] sep = { (byte)'\r', (byte)'\n', (byte)'\r', (byte)'\n' };
                int headEnd = IndexOf(body, sep, start);
                if (headEnd >= 0 && headEnd < end)
                {
                    string head = Encoding.UTF8.GetString(body, start, headEnd - start);
                    HubPart part = new HubPart();
                    foreach (string line in head.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int colon = line.IndexOf(':');
                        if (colon < 0) continue;
                        string hname = line.Substring(0, colon).Trim();
                        string hval = line.Substring(colon + 1).Trim();
                        if (hname.Equals("Content-Disposition", StringComparison.OrdinalIgnoreCase))
                        {
                            part.Name = HeaderParam(hval, "name");
                            part.FileName = HeaderParam(hval, "filename");
                        }
                        else if (hname.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                            part.ContentType = hval;
                    }
                    int dataStart = headEnd + 4;
                    part.Data = new byte[end - dataStart];
                    Buffer.BlockCopy(body, dataStart, part.Data, 0, part.Data.Length);
                    parts.Add(part);
                }
                pos = next;
            }
            return parts;
        }

        private static string HeaderParam(string header, string name)
        {
            foreach (string piece in (header ?? "").Split(';'))
            {
                string p = piece.Trim();
                int eq = p.IndexOf('=');
                if (eq <= 0) continue;
                if (!p.Substring(0, eq).Trim().Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
                return p.Substring(eq + 1).Trim().Trim('"');
            }
            return "";
        }

        private static int SkipCrLf(byte[] b, int i)
        {
            if (i + 1 < b.Length && b[i] == '\r' && b[i + 1] == '\n') return i + 2;
            return i;
        }

        private static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            for (int i = from; i <= hay.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }
}
