// Stands in for the GF service (auth-service.example and service.example, one store): accounts and tokens,
// people, anonymised names, tags on pairs of kits, and uploads.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Stubs.Sites
{
    public class GFStore
    {
        private readonly JObject data;
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        private readonly Dictionary<string, string> aliases = new Dictionary<string, string>();
        private readonly List<JObject> associations = new List<JObject>();
        private readonly Dictionary<string, JArray> uploads = new Dictionary<string, JArray>();

        public GFStore(JObject data)
        {
            this.data = data;
        }

        public JToken Answer(string action, JObject body)
        {
            lock (this)
            {
                if (action == "Auth/Authenticate")
                {
                    var account = data["accounts"].FirstOrDefault(a => (string)a["username"] == (string)body["username"] && (string)a["password"] == (string)body["password"]);
                    return account == null ? new JObject { ["Message"] = "Invalid login" } : Issue((string)account["username"]);
                }
                string user;
                var token = (string)body["Token"];
                if (token == null || !tokens.TryGetValue(token, out user))
                    return new JObject { ["Message"] = "Invalid token" };
                var reply = new JObject { ["Token"] = token };
                switch (action)
                {
                    case "Auth/Renew":
                        tokens.Remove(token);
                        return Issue(user);
                    case "Person/Mine":
                        reply["Data"] = data["accounts"].First(a => (string)a["username"] == user)["people"];
                        break;
                    case "Person/AnonNames":
                        var names = JArray.Parse((string)body["NameList"]).Select(n => (string)n).Distinct();
                        var map = new JObject();
                        foreach (var n in names)
                        {
                            if (!aliases.ContainsKey(n))
                                aliases[n] = "Person " + (aliases.Count + 1);
                            map[n] = aliases[n];
                        }
                        reply["AnonNames"] = map;
                        break;
                    case "UserTag/Mine":
                        reply["Data"] = new JArray(data["tags"].Where(t => (string)t["username"] == user)
                            .Concat(associations.Where(a => (string)a["username"] == user))
                            .GroupBy(t => (string)t["TagText"])
                            .Select(g => new JObject { ["TagText"] = g.Key, ["TagShape"] = g.First()["TagShape"], ["TagColor"] = g.First()["TagColor"] }));
                        break;
                    case "Kit/TagInfo":
                        var matches = List((string)body["MatchKitIdentifierList"]);
                        reply["Data"] = new JArray(associations.Where(a => (string)a["username"] == user
                            && (string)a["Kit1Identifier"] == (string)body["KitIdentifier"]
                            && (matches.Count == 0 || matches.Contains((string)a["Kit2Identifier"]))));
                        break;
                    case "Match/AssociateTag":
                    case "Match/DisassociateTag":
                        var kits = List((string)body["KitIdentifierList"]);
                        if (body["Kit2Identifier"] != null)
                            kits.Add((string)body["Kit2Identifier"]);
                        foreach (var kit in kits.Distinct())
                        {
                            associations.RemoveAll(a => (string)a["username"] == user && (string)a["Kit1Identifier"] == (string)body["Kit1Identifier"]
                                && (string)a["Kit2Identifier"] == kit && (string)a["TagText"] == (string)body["TagText"]);
                            if (action == "Match/AssociateTag")
                                associations.Add(new JObject
                                {
                                    ["username"] = user, ["Kit1Identifier"] = body["Kit1Identifier"], ["Kit2Identifier"] = kit,
                                    ["TagText"] = body["TagText"], ["TagShape"] = body["TagShape"], ["TagColor"] = body["TagColor"]
                                });
                        }
                        reply["Count"] = kits.Distinct().Count();
                        break;
                    case "UserUpload/Begin":
                        var id = (uploads.Count + 1).ToString();
                        uploads[id] = new JArray();
                        return id;
                    case "UserUpload/Insert":
                        var rows = body["JSON"] == null ? new JArray() : JArray.Parse((string)body["JSON"]);
                        foreach (var r in rows)
                            uploads[(string)body["UserUploadID"]].Add(r);
                        reply["Count"] = rows.Count;
                        break;
                    case "UserUpload/End":
                        return uploads[(string)body["UserUploadID"]].Count.ToString();
                    default:
                        return new JObject { ["Message"] = "Unknown action" };
                }
                return reply;
            }
        }

        private JObject Issue(string user)
        {
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = user;
            return new JObject { ["Token"] = token, ["Value"] = new JObject { ["Token"] = token } };
        }

        // A list arrives as a JSON string of an array, or as text separated by commas.
        private static List<string> List(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return new List<string>();
            if (text.TrimStart().StartsWith("["))
                return JArray.Parse(text).Select(t => (string)t).ToList();
            return text.Split(',').Select(t => t.Trim()).ToList();
        }
    }
}
