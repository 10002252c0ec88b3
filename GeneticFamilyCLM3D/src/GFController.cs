/*
 * Relays sign-in and token renewal to a remote auth service and returns the token it issues.
 * Authenticate and RenewToken each build a dynamic payload, post it through PostAsJsonAsync and
 * read Value.Token from the parsed reply. RenewToken keeps the current token in the
 * ASPNETCORE_TOKEN process environment variable, so each renewal changes what the next renew call
 * must present.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;

namespace Genetic.Family.CLM3D
{
    [Controller]
    public class GFController : Controller
    {
        // Posts the Current Status of the application
        [HttpPost]
        public string Active()
        {
            return "Okay";
        }

        // Authenticates and returns the issued Token
        [HttpPost]
        public async Task<string> Authenticate([FromBody]AuthModel m)
        {
            // Because the payload is dynamic, the PostAsJsonAsync call is bound at run time, so
            // resp is dynamic and resp.Value.Token is looked up in the parsed JSON reply.
            dynamic x = new System.Dynamic.ExpandoObject();
            x.username = m.username;
            x.password = m.password;
            x.ClientSource = "WebService";
            x.ClientOS = "WebService";
            x.ClientVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
            var resp = await PostAsJsonAsync(baseUrl + "Auth/Authenticate", x);
            string v = resp.Value.Token.ToString();
            return v;
        }

        // Renew Token, for a caller that presents the token the bridge holds
        public async Task<IActionResult> RenewToken([FromBody]JObject m)
        {
            // The caller must send exactly the stored token; a missing body or Token property
            // compares as null.
            if ((string)m?["Token"] != Environment.GetEnvironmentVariable("ASPNETCORE_TOKEN"))
                return Unauthorized();
            dynamic x = new System.Dynamic.ExpandoObject();
            x.Token = Environment.GetEnvironmentVariable("ASPNETCORE_TOKEN");
            var resp = await PostAsJsonAsync(baseUrl + "Auth/Renew", x);
            string v = resp.Value.Token.ToString();
            // After this, the previous token no longer passes the check above.
            Environment.SetEnvironmentVariable("ASPNETCORE_TOKEN", v);
            return Ok(v);
        }

        // Posts the data as JSON and returns the deserialized response
        protected static async Task<Object> PostAsJsonAsync(string url, object data)
        {
            using var httpClient = new HttpClient();
            var content = new StringContent(JsonConvert.SerializeObject(data));
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            using var res = await httpClient.PostAsync(Sites.Url(url), content);
            string s = res.Content.ReadAsStringAsync().Result;
            // For a JSON object reply, Json.NET returns a JObject here.
            return JsonConvert.DeserializeObject<Object>(s);
        }

        protected static string baseUrl = "https://auth-service.example/";
    }
}
