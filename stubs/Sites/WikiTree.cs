// Stands in for the WikiTree API (api.wikitree.com/api.php, data/api.wikitree.com.json): a member's client login
// (doLogin answers with an authcode, the authcode gives the session cookie) and getAncestors, whose private
// profiles only a signed-in member sees.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Stubs.Sites
{
    /// <summary>
    /// Answers query or form requests by action. A clientLogin with doLogin checks wpEmail and
    /// wpPassword against the accounts and redirects to returnURL with a new authcode. A
    /// clientLogin with that authcode removes it, so it works once, and sets a session cookie.
    /// getAncestors walks depth generations of Father and Mother ids up from the profile named by
    /// key, and hides private profiles unless the cookie names a session.
    /// </summary>
    public class WikiTree
    {
        private const string Cookie = "wikidb_wtb__session";
        private readonly JObject data;
        private readonly Dictionary<string, JToken> codes = new Dictionary<string, JToken>();
        private readonly HashSet<string> sessions = new HashSet<string>();

        public WikiTree(JObject data)
        {
            this.data = data;
        }

        public async Task Answer(HttpContext ctx)
        {
            var p = new Dictionary<string, string>();
            foreach (var kv in ctx.Request.Query)
                p[kv.Key] = kv.Value;
            if (ctx.Request.HasFormContentType)
                foreach (var kv in await ctx.Request.ReadFormAsync())
                    p[kv.Key] = kv.Value;
            string action = p.GetValueOrDefault("action"), key = p.GetValueOrDefault("key");

            if (action == "clientLogin" && p.ContainsKey("doLogin"))
            {
                var a = data["accounts"].FirstOrDefault(x => (string)x["email"] == p.GetValueOrDefault("wpEmail") && (string)x["password"] == p.GetValueOrDefault("wpPassword"));
                if (a == null)
                {
                    ctx.Response.ContentType = "text/html";
                    await ctx.Response.WriteAsync("<html><body>Incorrect e-mail address or password.</body></html>");
                    return;
                }
                var code = Guid.NewGuid().ToString("N");
                lock (codes)
                    codes[code] = a;
                ctx.Response.Redirect((p.GetValueOrDefault("returnURL") ?? "https://www.wikitree.com/") + "?authcode=" + code);
                return;
            }
            if (action == "clientLogin")
            {
                JToken a;
                lock (codes)
                    codes.Remove(p.GetValueOrDefault("authcode") ?? "", out a);
                if (a == null)
                {
                    await Program.Reply(ctx, new JObject { ["clientLogin"] = new JObject { ["result"] = "error" } });
                    return;
                }
                var session = Guid.NewGuid().ToString("N");
                lock (sessions)
                    sessions.Add(session);
                ctx.Response.Cookies.Append(Cookie, session);
                await Program.Reply(ctx, new JObject { ["clientLogin"] = new JObject { ["result"] = "Success", ["userid"] = a["userid"], ["username"] = a["username"] } });
                return;
            }
            if (action != "getAncestors")
            {
                await Program.Reply(ctx, new JArray(new JObject { ["status"] = "Unknown action" }));
                return;
            }

            bool member;
            lock (sessions)
                member = sessions.Contains(ctx.Request.Cookies[Cookie] ?? "");
            var people = data["people"].Where(x => member || (string)x["Privacy"] != "private").ToList();
            var start = people.FirstOrDefault(x => (string)x["Name"] == key || (string)x["Id"] == key);
            if (start == null)
            {
                await Program.Reply(ctx, new JArray(new JObject { ["user_name"] = key, ["status"] = "Illegal WikiTree ID" }));
                return;
            }
            // Each generation is the fathers and mothers of the one before, depth generations back.
            var found = new List<JToken> { start };
            var generation = found;
            for (int d = int.Parse(p.GetValueOrDefault("depth") ?? "1"); d > 0; d--)
            {
                generation = people.Where(x => generation.Any(c => (long)c["Father"] == (long)x["Id"] || (long)c["Mother"] == (long)x["Id"])).ToList();
                found.AddRange(generation);
            }
            await Program.Reply(ctx, new JArray(new JObject { ["user_id"] = start["Id"], ["ancestors"] = new JArray(found), ["status"] = 0 }));
        }
    }
}
