// Stands in for every outside web host that the program names: https://HOST/PATH is served here as /HOST/PATH
// (the setting ALNOTRO_SITES points the program here). Every answer is computed from data/*.json and from what was posted.
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Stubs.Sites
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Create(args).Run();
        }

        public static WebApplication Create(string[] args, string dataDir = null)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var data = dataDir ?? Path.Combine(AppContext.BaseDirectory, "data");

            // The update check: the version stored for a SettingKey.
            app.MapPost("/settings.example/Setting/QuerySystem", async ctx =>
            {
                var body = await Body(ctx);
                var settings = Load(data, "settings.json");
                await Reply(ctx, new JObject { ["Data"] = settings[(string)body["SettingKey"]] });
            });

            // The subscription licence server. It never grants a paid level: a known user is a plain "User".
            app.MapPost("/subscriber-auth.example/Auth/Authenticate", async ctx =>
            {
                var body = await Body(ctx);
                foreach (var s in Load(data, "subscribers.json"))
                    if ((string)s["username"] == (string)body["UserName"] && (string)s["password"] == (string)body["Password"])
                    {
                        await Reply(ctx, new JObject { ["Token"] = "", ["Level"] = "User", ["Message"] = "" });
                        return;
                    }
                await Reply(ctx, new JObject { ["Message"] = "Invalid login" });
            });

            var gf = new GFStore((JObject)Load(data, "gf.json"));
            foreach (var host in new[] { "auth-service.example", "service.example" })
                app.MapPost("/" + host + "/{*action}", async ctx =>
                    await Reply(ctx, gf.Answer((string)ctx.Request.RouteValues["action"], await Body(ctx))));

            foreach (var file in Directory.GetFiles(data, "*.site.json"))
            {
                var site = new DNASite((JObject)JToken.Parse(File.ReadAllText(file)));
                var host = Path.GetFileName(file).Replace(".site.json", "");
                app.Map("/" + host + "/{*path}", ctx => site.Answer(ctx, "/" + host));
            }
            app.Map("/api.wikitree.com/api.php", new WikiTree((JObject)Load(data, "api.wikitree.com.json")).Answer);
            return app;
        }

        private static JToken Load(string data, string name)
        {
            return JToken.Parse(File.ReadAllText(Path.Combine(data, name)));
        }

        private static async Task<JObject> Body(HttpContext ctx)
        {
            var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            return text.Trim().Length == 0 ? new JObject() : JObject.Parse(text);
        }

        public static async Task Reply(HttpContext ctx, JToken json)
        {
            ctx.Response.ContentType = "application/json";
            await ctx.Response.WriteAsync(json.ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}
