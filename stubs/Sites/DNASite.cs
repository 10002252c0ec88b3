// Stands in for the DNA testing sites (one data file a site, data/HOST.site.json): sign-in, the account's kits,
// a kit's matches (paged, within a cM range), a match's segments, shared matches, tree, ethnicity, tags and shares,
// and triangulation computed from overlapping segments.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Stubs.Sites
{
    public class DNASite
    {
        private readonly JObject data;
        private readonly Dictionary<string, JObject> sessions = new Dictionary<string, JObject>();

        public DNASite(JObject data)
        {
            this.data = data;
        }

        public async Task Answer(HttpContext ctx, string root)
        {
            var path = ((string)ctx.Request.RouteValues["path"] ?? "").Trim('/');
            var q = ctx.Request.Query;
            JObject account;
            lock (sessions)
                sessions.TryGetValue(ctx.Request.Cookies["session"] ?? q["session"].ToString(), out account);

            if (path == "account/signin" && q.ContainsKey("username"))
            {
                var a = Account(q["username"], q["password"]);
                if (a == null)
                {
                    await Page(ctx, "Sign in", "The username or password is incorrect. <form action=\"" + root + "/account/signin\">...</form>");
                    return;
                }
                ctx.Response.Cookies.Append("session", Start(a));
                // To the site's home: "home" in its data file, else /HOST/.
                ctx.Response.Redirect(root + "/" + (string)data["home"]);
                return;
            }
            if (path == "account/signin" || (path == "" && account == null))
            {
                await Page(ctx, "Sign in", "<form action=\"" + root + "/account/signin\"><input name=\"username\"/><input name=\"password\" type=\"password\"/></form>");
                return;
            }
            if (path == "account/signout" || path == (string)data["logout"])
            {
                lock (sessions)
                    sessions.Remove(ctx.Request.Cookies["session"] ?? "");
                ctx.Response.Cookies.Delete("session");
                // A site's own logout address ("logout" in its data file) answers in place.
                if (path == "account/signout")
                    ctx.Response.Redirect(root + "/account/signin");
                else
                    await Page(ctx, "Signed out", "You are signed out.");
                return;
            }
            if (path == "api/login")
            {
                var body = JObject.Parse(await new System.IO.StreamReader(ctx.Request.Body).ReadToEndAsync());
                var a = Account((string)body["username"], (string)body["password"]);
                if (a == null)
                    await Program.Reply(ctx, new JObject { ["ok"] = false, ["error"] = "Invalid username or password" });
                else if (a["mfa"] != null && (string)body["code"] != (string)a["mfa"])
                    await Program.Reply(ctx, new JObject { ["ok"] = false, ["error"] = "A verification code is required", ["mfa"] = true });
                else
                {
                    var session = Start(a);
                    ctx.Response.Cookies.Append("session", session);
                    await Program.Reply(ctx, new JObject { ["ok"] = true, ["session"] = session, ["name"] = a["name"] });
                }
                return;
            }
            if (account == null)
            {
                ctx.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                return;
            }
            if (path == "" || path == (string)data["home"])
            {
                await Page(ctx, "Home", "Signed in as " + account["name"]);
                return;
            }
            var answer = Api(account, path.Split('/'), q, ctx.Request.Method == "POST" ? JToken.Parse(await new System.IO.StreamReader(ctx.Request.Body).ReadToEndAsync()) : null);
            if (answer == null)
                ctx.Response.StatusCode = (int)HttpStatusCode.NotFound;
            else
                await Program.Reply(ctx, answer);
        }

        private JToken Api(JObject account, string[] p, IQueryCollection q, JToken posted)
        {
            // api/kits[/KIT/(matches[/MATCH/(segments|icw|tree|ethnicity|triangulation)]|tags[/NAME]|shares)]
            if (p.Length < 2 || p[0] != "api" || p[1] != "kits")
                return null;
            var kits = data["kits"].Where(k => account["kits"].Any(id => (string)id == (string)k["id"])).ToList();
            if (p.Length == 2)
                return new JArray(kits.Select(k => new JObject { ["id"] = k["id"], ["name"] = k["name"] }));
            var kit = kits.FirstOrDefault(k => (string)k["id"] == p[2]);
            if (kit == null || p.Length < 4)
                return null;
            var matches = (JArray)kit["matches"];
            if (p[3] == "shares")
                return kit["shares"] ?? new JArray();
            if (p[3] == "tags")
            {
                var tags = (JArray)(kit["tags"] ?? (kit["tags"] = new JArray()));
                if (p.Length == 5 && posted != null)
                {
                    lock (data)
                    {
                        var tag = tags.FirstOrDefault(t => (string)t["name"] == p[4]);
                        if (tag == null)
                            return null;
                        foreach (var id in posted["matches"])
                            if (!tag["members"].Any(m => (string)m == (string)id))
                                ((JArray)tag["members"]).Add(id);
                        return tag;
                    }
                }
                return tags;
            }
            if (p[3] != "matches")
                return null;
            if (p.Length == 4)
            {
                decimal min = q.ContainsKey("mincm") ? decimal.Parse(q["mincm"]) : 0, max = q.ContainsKey("maxcm") ? decimal.Parse(q["maxcm"]) : 10000;
                int page = q.ContainsKey("page") ? int.Parse(q["page"]) : 1, size = q.ContainsKey("pageSize") ? int.Parse(q["pageSize"]) : 50;
                var inRange = matches.Where(m => (decimal)m["cm"] >= min && (decimal)m["cm"] <= max).OrderByDescending(m => (decimal)m["cm"]).ToList();
                return new JObject
                {
                    ["total"] = inRange.Count, ["page"] = page, ["pageSize"] = size,
                    ["matches"] = new JArray(inRange.Skip((page - 1) * size).Take(size).Select(Summary))
                };
            }
            var match = matches.FirstOrDefault(m => (string)m["id"] == p[4]);
            if (match == null || p.Length < 6)
                return match == null ? null : Summary(match);
            switch (p[5])
            {
                case "segments":
                    return match["segments"] ?? new JArray();
                case "icw":
                    return new JArray(matches.Where(m => (match["icw"] ?? new JArray()).Any(i => (string)i == (string)m["id"])).Select(Summary));
                case "tree":
                    return match["tree"];
                case "ethnicity":
                    return match["ethnicity"] ?? new JArray();
                case "triangulation":
                    // A shared match triangulates where one of its segments overlaps one of this match's segments.
                    var found = new JArray();
                    foreach (var other in matches.Where(m => (match["icw"] ?? new JArray()).Any(i => (string)i == (string)m["id"])))
                        foreach (var a in match["segments"] ?? new JArray())
                            foreach (var b in other["segments"] ?? new JArray())
                                if ((int)a["chr"] == (int)b["chr"] && (long)a["start"] < (long)b["end"] && (long)b["start"] < (long)a["end"])
                                    found.Add(new JObject
                                    {
                                        ["id"] = other["id"], ["name"] = other["name"], ["chr"] = a["chr"],
                                        ["start"] = Math.Max((long)a["start"], (long)b["start"]), ["end"] = Math.Min((long)a["end"], (long)b["end"])
                                    });
                    return found;
            }
            return null;
        }

        // A match as a list shows it: everything but its segments, shared matches and tree people.
        private static JObject Summary(JToken m)
        {
            var s = new JObject();
            foreach (var prop in ((JObject)m).Properties())
                if (prop.Name != "segments" && prop.Name != "icw" && prop.Name != "tree" && prop.Name != "ethnicity")
                    s[prop.Name] = prop.Value;
            var segments = m["segments"] ?? new JArray();
            s["segmentCount"] = segments.Count();
            s["longest"] = segments.Any() ? segments.Max(x => (decimal)x["cm"]) : 0;
            s["treeId"] = m["tree"]?["id"];
            s["treePrivate"] = m["tree"]?["private"];
            s["treeSize"] = m["tree"]?["people"]?.Count() ?? 0;
            return s;
        }

        private JObject Account(string user, string password)
        {
            return (JObject)data["accounts"].FirstOrDefault(a => (string)a["username"] == user && (string)a["password"] == password);
        }

        private string Start(JObject account)
        {
            var session = Guid.NewGuid().ToString("N");
            lock (sessions)
                sessions[session] = account;
            return session;
        }

        private static Task Page(HttpContext ctx, string title, string body)
        {
            ctx.Response.ContentType = "text/html";
            return ctx.Response.WriteAsync("<html><head><title>" + title + "</title></head><body>" + body + "</body></html>");
        }
    }
}
