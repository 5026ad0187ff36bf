/*
 * Reads the public community roadmap and sends admin stage updates through
 * LauncherHttpClient.SendJson, mapping replies into RoadmapItem, RoadmapStageOption and
 * RoadmapProgress. List sends no token and fills a RoadmapListResult whose Items and Stages start
 * as empty arrays and are replaced only when the reply carries them. Patch needs a token and a
 * positive id, sends a hand-built JSON body, and reads back the updated "item" if present. Both
 * set Ok as soon as the HTTP call succeeds, so a reply that fails to parse still counts as
 * success, with empty or null data.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace GarsaZo.Core.Http {
    /// <summary>
    /// Item stays null when the request fails or the reply has no "item" object, even when Ok is
    /// true.
    /// </summary>
    public sealed class RoadmapPatchResult {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public RoadmapItem Item { get; set; }
    }

    // Listing pubblico GET /community/roadmap e PATCH admin /admin/community/roadmap/<id>.
    public static class RoadmapClient {
        public static RoadmapListResult List(string hubBase) {
            RoadmapListResult r = new RoadmapListResult {
                Items = new RoadmapItem[0],
                Stages = new RoadmapStageOption[0]
            };
            string url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.CommunityRoadmap);
            ApiJsonResult hr = LauncherHttpClient.SendJson("GET", url, null, null, LauncherHttpClient.JsonTimeoutSeconds);
            if (!hr.Ok) {
                r.Error = string.IsNullOrEmpty(hr.Error) ? "Roadmap non raggiungibile." : hr.Error;
                return r;
            }
            r.Ok = true;
            ParseList(hr.BodyText, r);
            return r;
        }

        public static RoadmapPatchResult Patch(string hubBase, string token, int requestId, string stage,
                                                string statusReason, string linkedGameId) {
            RoadmapPatchResult r = new RoadmapPatchResult();
            // Both checks fail locally without sending a request. Stage itself is not checked, and
            // a null stage is sent as "".
            if (requestId <= 0 || string.IsNullOrEmpty(token)) { r.Error = "Operazione non valida."; return r; }
            string url = LauncherHttpClient.CombineUrl(hubBase, ApiPaths.AdminCommunityRoadmap(requestId));
            // statusReason and linkedGameId default to "", so every body carries all three keys as
            // strings.
            string body = "{\"stage\":" + JsonString(stage) +
                          ",\"statusReason\":" + JsonString(statusReason ?? "") +
                          ",\"linkedGameId\":" + JsonString(linkedGameId ?? "") + "}";
            ApiJsonResult hr = LauncherHttpClient.SendJson("PATCH", url, body, token, LauncherHttpClient.JsonTimeoutSeconds);
            if (!hr.Ok) {
                r.Error = string.IsNullOrEmpty(hr.Error) ? "Aggiornamento non riuscito." : hr.Error;
                return r;
            }
            r.Ok = true;
            try {
                JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                Dictionary<string, object> root = ser.DeserializeObject(hr.BodyText) as Dictionary<string, object>;
                // A missing or non-object "item" leaves Item null, and any parse error is
                // swallowed after Ok is already true.
                if (root != null && root.TryGetValue("item", out object it) && it is Dictionary<string, object> iDict) {
                    r.Item = ParseItem(iDict);
                }
            } catch { }
            return r;
        }

        private static string JsonString(string s) {
            if (s == null) s = "";
            // Backslashes are escaped before quotes, so the backslashes added for quotes are not
            // doubled again, and control characters such as line breaks become \u escapes. For
            // example, a"b\ becomes "a\"b\\" and a line feed \u000a.
            return "\"" + Regex.Replace(s.Replace("\\", "\\\\").Replace("\"", "\\\""),
                "[\\x00-\\x1f]", c => "\\u" + ((int)c.Value[0]).ToString("x4")) + "\"";
        }

        /// <summary>
        /// Stages and items are read separately. A missing key keeps the empty array set by List,
        /// and entries that are not objects are skipped. If parsing throws after Stages was
        /// assigned, Stages keeps its values while Items stays empty.
        /// </summary>
        private static void ParseList(string json, RoadmapListResult r) {
            try {
                JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                Dictionary<string, object> root = ser.DeserializeObject(json) as Dictionary<string, object>;
                if (root == null) return;
                if (root.TryGetValue("stages", out object ss) && ss is System.Collections.IEnumerable sl) {
                    List<RoadmapStageOption> stages = new List<RoadmapStageOption>();
                    foreach (object o in sl) {
                        if (!(o is Dictionary<string, object> d)) continue;
                        stages.Add(new RoadmapStageOption { Code = Str(d, "code"), Label = Str(d, "label") });
                    }
                    r.Stages = stages.ToArray();
                }
                if (root.TryGetValue("items", out object its) && its is System.Collections.IEnumerable il) {
                    List<RoadmapItem> items = new List<RoadmapItem>();
                    foreach (object o in il) {
                        if (!(o is Dictionary<string, object> d)) continue;
                        items.Add(ParseItem(d));
                    }
                    r.Items = items.ToArray();
                }
            } catch { }
        }

        private static RoadmapItem ParseItem(Dictionary<string, object> d) {
            RoadmapItem it = new RoadmapItem {
                Title = Str(d, "title"),
                Platform = Str(d, "platform"),
                Stage = Str(d, "stage"),
                StageLabel = Str(d, "stageLabel"),
                StatusReason = Str(d, "statusReason"),
                Votes = ToInt(d, "votes"),
                LinkedGameId = Str(d, "linkedGameId"),
                Kind = Str(d, "kind")
            };
            // Id stays null when the key is absent, JSON null, or can't be converted.
            // Convert.ToInt32 also accepts numeric strings such as "12" and rounds a fractional
            // number to an integer.
            if (d.TryGetValue("id", out object idObj) && idObj != null) {
                try { it.Id = System.Convert.ToInt32(idObj); } catch { it.Id = null; }
            }
            // Progress is created only when "progress" is an object, and then HasMetrics is true;
            // otherwise Progress stays null.
            if (d.TryGetValue("progress", out object pObj) && pObj is Dictionary<string, object> pDict) {
                it.Progress = new RoadmapProgress {
                    HasMetrics = true,
                    TotalStrings = ToInt(pDict, "totalStrings"),
                    TranslatedStrings = ToInt(pDict, "translatedStrings"),
                    TranslationPct = ToInt(pDict, "translationPct"),
                    ReviewPct = ToInt(pDict, "reviewPct")
                };
            }
            return it;
        }

        private static string Str(Dictionary<string, object> d, string key) {
            // A null dictionary, a missing key and a JSON null all give "".
            return d == null || !d.TryGetValue(key, out object v) || v == null ? "" : System.Convert.ToString(v);
        }

        private static int ToInt(Dictionary<string, object> d, string key) {
            if (d == null || !d.TryGetValue(key, out object v) || v == null) return 0;
            // Unlike the text parsing in RequestsClient, Convert.ToInt32 rounds a fractional
            // number, so 42.6 becomes 43. Values it can't convert give 0.
            try { return System.Convert.ToInt32(v); } catch { return 0; }
        }
    }
}
