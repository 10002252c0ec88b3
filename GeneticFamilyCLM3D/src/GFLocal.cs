/*
 * Hosts a local Kestrel web server on localhost and calls its endpoints over HTTP. Start builds
 * and starts the host on the given port, passing the token through the ASPNETCORE_TOKEN
 * environment variable, and Stop shuts it down. MyTags, AnonNames, MatchTags and Active each post
 * to a path under baseUrl and parse the reply. On an exception they return an empty list, an empty
 * dictionary, null or false. They target the port last given to the constructor or Start.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Dynamic;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Genetic.Family.CLM3D
{
    public class GFLocal
    {
        private IWebHost host;
        private string Port;

        private string baseUrl;

        /// <summary>
        /// Set to true only after StartAsync completes, and back to false after StopAsync.
        /// </summary>
        private bool _active;

        public bool Running
        {
            get { return _active; }
        }
        public GFLocal(string port = "8080")
        {
            // Only the base address is set here; no server runs until Start is called.
            baseUrl = "http://localhost:" + port + "/";
            _active = false;
        }
        public async Task Start(string token, string port = "8080")
        {
            baseUrl = "http://localhost:" + port + "/";

            Port = port;
            host = new WebHostBuilder()
            .UseKestrel()
            .UseUrls("http://localhost:" + port)
            .UseStartup<Startup>()
            .Build();

            var cts = new CancellationTokenSource();

            // The variable is process-wide and is set before StartAsync, so it is already in place
            // while the host starts.
            Environment.SetEnvironmentVariable("ASPNETCORE_TOKEN", token);

            await host.StartAsync(cts.Token);

            _active = true;
            
        }
        public async Task Stop()
        {
            await host.StopAsync();
            _active = false;
        }

        public async Task<List<string>> MyTags()
        {

            List<string> Tags = new List<string>();

            try
            {
                var httpClient = new HttpClient();

                var res = await httpClient.PostAsync(baseUrl + "UserTag/Mine", null);
                var rRaw = res.Content.ReadAsStringAsync().Result;
                
                // Expects a reply like {"Data":[{"TagText":"a"}]}, which yields ["a"]. A failure
                // partway through the loop returns the tags already added.
                foreach (var d in JsonConvert.DeserializeObject<dynamic>(rRaw).Data)
                    Tags.Add(d.TagText.ToString());
            }
            catch { }

            return Tags;

        }
        public async Task<Dictionary<string, string>> AnonNames(List<string> Names)
        {
            Dictionary<string, string> anonNames = new Dictionary<string, string>();

            try
            {
                var httpClient = new HttpClient();

                dynamic data = new ExpandoObject();
                // NameList carries the names as a JSON string, not an array, so the body looks
                // like {"NameList":"[\"a\",\"b\"]"}.
                data.NameList = JsonConvert.SerializeObject(Names);

                var content = new StringContent(JsonConvert.SerializeObject(data));
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");


                var res = await httpClient.PostAsync(baseUrl + "Person/AnonNames", content);
                var dRaw = res.Content.ReadAsStringAsync().Result;
                dynamic d = JsonConvert.DeserializeObject<dynamic>(dRaw);

                // The AnonNames value is turned back into JSON text and parsed as a
                // string-to-string map.
                anonNames = JsonConvert.DeserializeObject<Dictionary<string, string>>(d.AnonNames.ToString());

            }
            catch { }
            return anonNames;
        }


        public async Task<dynamic> MatchTags(string KitIdentifier, List<string> MatchKeys)
        {
            try
            {
                var httpClient = new HttpClient();

                dynamic m = new ExpandoObject();
                m.KitIdentifier = KitIdentifier;
                // Match identifiers are string-encoded the same way as NameList in AnonNames.
                m.MatchKitIdentifierList = JsonConvert.SerializeObject(MatchKeys);

                var content = new StringContent(JsonConvert.SerializeObject(m));
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");


                var res = await httpClient.PostAsync(baseUrl + "Kit/TagInfo", content);
                var s = await res.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<dynamic>(s);
            }
            catch { }

            return null;
        }
        public async Task<bool> Active(string KitIdentifier, List<string> MatchKeys)
        {
            try
            {
                var httpClient = new HttpClient();

                var res = await httpClient.PostAsync(baseUrl + "GF/Active", null);
                var s = res.Content.ReadAsStringAsync().Result;
                // The comparison is exact and case-sensitive, so a quoted "\"Okay\"" or trailing
                // whitespace yields false.
                return s == "Okay";
            }
            catch { }

            return false;
        }






    }
}
