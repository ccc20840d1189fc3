using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace BatteryAnalyzer {
    // Replacement-battery suggestions from the lanmelio.com lookup API.
    //
    // The API: GET <api-base>/api/battery-lookup?part=...&maker=...&design_wh=...&laptop=...&laptop_name=...
    // (only the known values are sent). The answer is one JSON object:
    //   { "query", "laptop": { "name", "url", "battery_count" }, "part": { "part_number", "url", "battery_count" },
    //     "batteries": [ { "part_number", "title", "kind", "brand", "voltage_v", "capacity_wh", "capacity_mah",
    //                      "cells", "technology", "model_count", "top_models": [..], "url" } ],
    //     "search_url", "guide_url" }
    // "laptop" and "part" may be null; all links come from the service.
    internal static class OnlineLookup {
        private const string ApiPath = "api/battery-lookup";
        // Long enough for a slow mobile connection, short enough that the report is not held up.
        private const int TimeoutMs = 8000;

        public static void Run(AnalysisResult r, Uri apiBase) {
            if (string.IsNullOrWhiteSpace(r.BatteryName)) {
                // Same wording as the window, which decides this before it starts a lookup.
                r.Online = null;
                r.OnlineStatus = "skipped";
                r.OnlineMessage = "no battery part number or name to look up";
                return;
            }
            Apply(r, Lookup(apiBase, r.BatteryName, r.Manufacturer, r.DesignMWh, r.LaptopModel, r.LaptopName));
        }

        // Never throws: every failure becomes a short reason in Error.
        public static OnlineOutcome Lookup(Uri api, string partNumber, string manufacturer, long? designMWh, string laptopModel, string laptopName) {
            Uri url = LookupUri(api, partNumber, manufacturer, designMWh, laptopModel, laptopName);
            string text;
            try {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Accept = "application/json";
                req.UserAgent = "BatteryAnalyzer/" + Program.Version;
                req.Timeout = TimeoutMs;
                req.ReadWriteTimeout = TimeoutMs;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                    text = reader.ReadToEnd();
                }
            } catch (WebException wx) {
                return Failed(WebReason(wx, api));
            } catch (Exception) {
                // The window runs this on a worker thread, where an escaping exception would end
                // the program; a broken stream or socket is just another missing connection.
                return Failed("no connection to " + api.Host);
            }

            try {
                return new OnlineOutcome { Result = Parse(text) };
            } catch (Exception) {
                // Malformed JSON, a non-object answer or fields of the wrong type.
                return Failed("unexpected answer");
            }
        }

        public static void Apply(AnalysisResult r, OnlineOutcome outcome) {
            if (outcome.Result != null) {
                r.Online = outcome.Result;
                r.OnlineStatus = "ok";
                r.OnlineMessage = null;
            } else {
                r.Online = null;
                r.OnlineStatus = "unavailable";
                r.OnlineMessage = outcome.Error;
            }
        }

        private static Uri LookupUri(Uri api, string partNumber, string manufacturer, long? designMWh, string laptopModel, string laptopName) {
            StringBuilder q = new StringBuilder();
            AddParam(q, "part", partNumber);
            AddParam(q, "maker", manufacturer);
            if (designMWh != null && designMWh.Value > 0) AddParam(q, "design_wh", (designMWh.Value / 1000.0).ToString("0.###", CultureInfo.InvariantCulture));
            AddParam(q, "laptop", laptopModel);
            AddParam(q, "laptop_name", laptopName);
            // The base may carry a path of its own (a proxy prefix), so the API path is appended, not rooted.
            string b = api.GetLeftPart(UriPartial.Path);
            if (!b.EndsWith("/", StringComparison.Ordinal)) b += "/";
            return new Uri(b + ApiPath + "?" + q);
        }

        private static void AddParam(StringBuilder q, string name, string value) {
            if (string.IsNullOrWhiteSpace(value)) return;
            if (q.Length > 0) q.Append('&');
            q.Append(name).Append('=').Append(Uri.EscapeDataString(value.Trim()));
        }

        private static OnlineOutcome Failed(string reason) { return new OnlineOutcome { Error = reason }; }

        private static string WebReason(WebException wx, Uri api) {
            switch (wx.Status) {
                case WebExceptionStatus.Timeout:
                    return "timed out";
                case WebExceptionStatus.ProtocolError:
                    HttpWebResponse resp = wx.Response as HttpWebResponse;
                    if (resp != null) {
                        int code = (int)resp.StatusCode;
                        resp.Close();
                        return "HTTP " + code.ToString(CultureInfo.InvariantCulture);
                    }
                    return "error answer from " + api.Host;
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure:
                    return "secure connection to " + api.Host + " failed";
                default:
                    // Name resolution, refused or reset connections, proxy failures: no usable connection.
                    return "no connection to " + api.Host;
            }
        }

        // --- reading the answer ---

        private static OnlineResult Parse(string text) {
            JavaScriptSerializer js = new JavaScriptSerializer();
            IDictionary<string, object> root = js.DeserializeObject(text) as IDictionary<string, object>;
            if (root == null) throw new FormatException("the answer is not a JSON object");
            OnlineResult result = new OnlineResult();
            result.Query = Str(root, "query");
            result.SearchUrl = Str(root, "search_url");
            result.GuideUrl = Str(root, "guide_url");

            IDictionary<string, object> laptop = Obj(root, "laptop");
            if (laptop != null) {
                result.Laptop = new OnlineLaptop { Name = Str(laptop, "name"), Url = Str(laptop, "url"), BatteryCount = Int(laptop, "battery_count") };
            }
            IDictionary<string, object> part = Obj(root, "part");
            if (part != null) {
                result.Part = new OnlinePart { PartNumber = Str(part, "part_number"), Url = Str(part, "url"), BatteryCount = Int(part, "battery_count") };
            }
            foreach (object item in List(root, "batteries")) {
                IDictionary<string, object> b = (IDictionary<string, object>)item;
                OnlineBattery battery = new OnlineBattery {
                    PartNumber = Str(b, "part_number"),
                    Title = Str(b, "title"),
                    Kind = Str(b, "kind"),
                    Brand = Str(b, "brand"),
                    VoltageV = Num(b, "voltage_v"),
                    CapacityWh = Num(b, "capacity_wh"),
                    CapacityMah = Int(b, "capacity_mah"),
                    Cells = Int(b, "cells"),
                    Technology = Str(b, "technology"),
                    ModelCount = Int(b, "model_count"),
                    Url = Str(b, "url")
                };
                foreach (object m in List(b, "top_models")) battery.TopModels.Add((string)m);
                result.Batteries.Add(battery);
            }
            return result;
        }

        private static object Get(IDictionary<string, object> d, string key) {
            object v;
            return d.TryGetValue(key, out v) ? v : null;
        }

        private static string Str(IDictionary<string, object> d, string key) { return (string)Get(d, key); }

        private static IDictionary<string, object> Obj(IDictionary<string, object> d, string key) {
            object v = Get(d, key);
            return v == null ? null : (IDictionary<string, object>)v;
        }

        private static IList List(IDictionary<string, object> d, string key) {
            object v = Get(d, key);
            return v == null ? new object[0] : (IList)v;
        }

        private static double? Num(IDictionary<string, object> d, string key) {
            object v = Get(d, key);
            if (v == null) return null;
            // A number arrives as int, long or decimal; a string here is a broken answer.
            if (v is string) throw new FormatException(key + " is not a number");
            return Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }

        private static int? Int(IDictionary<string, object> d, string key) {
            double? v = Num(d, key);
            return v == null ? (int?)null : checked((int)Math.Round(v.Value));
        }
    }

    // The answer of one lookup: a result, or the short reason why there is none.
    internal sealed class OnlineOutcome {
        public OnlineResult Result { get; set; }
        public string Error { get; set; }
    }

    internal sealed class OnlineResult {
        public OnlineResult() { Batteries = new List<OnlineBattery>(); }

        public string Query { get; set; }
        public OnlineLaptop Laptop { get; set; }
        public List<OnlineBattery> Batteries { get; private set; }
        public OnlinePart Part { get; set; }
        public string SearchUrl { get; set; }
        public string GuideUrl { get; set; }
    }

    internal sealed class OnlineBattery {
        public OnlineBattery() { TopModels = new List<string>(); }

        public string PartNumber { get; set; }
        public string Title { get; set; }
        // "original" or "compatible".
        public string Kind { get; set; }
        public string Brand { get; set; }
        public double? VoltageV { get; set; }
        public double? CapacityWh { get; set; }
        public int? CapacityMah { get; set; }
        public int? Cells { get; set; }
        public string Technology { get; set; }
        public int? ModelCount { get; set; }
        public List<string> TopModels { get; private set; }
        public string Url { get; set; }
    }

    internal sealed class OnlineLaptop {
        public string Name { get; set; }
        public string Url { get; set; }
        public int? BatteryCount { get; set; }
    }

    internal sealed class OnlinePart {
        public string PartNumber { get; set; }
        public string Url { get; set; }
        public int? BatteryCount { get; set; }
    }
}
