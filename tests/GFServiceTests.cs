/*
 * Exercises the GF client two ways: directly through GFDirect's static calls, and through a
 * GFLocal bridge on a local port that relays HTTP posts. GFToken authenticates first, and its
 * token feeds every later call. The test then checks name anonymising, tagging through the bridge,
 * token renewal, and an upload that must begin, send and end in that order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Genetic.Family.CLM3D;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlnoTro.Tests
{
    public class GFServiceTests
    {
        /// <summary>
        /// Starts the test sites, posts the member login, and reads the Token property from the
        /// JSON reply. The other test classes reuse it to get a GF token.
        /// </summary>
        public static async Task<string> GFToken()
        {
            TestSites.Start();
            var body = new StringContent("{\"username\":\"member\",\"password\":\"secret\"}", Encoding.UTF8, "application/json");
            var res = await new HttpClient().PostAsync(Sites.Url("https://auth-service.example/Auth/Authenticate"), body);
            return (string)JObject.Parse(await res.Content.ReadAsStringAsync())["Token"];
        }

        [Fact]
        public async Task GFDirectAnonymisesTagsAndUploads()
        {
            var token = await GFToken();

            // Three names with one repeat must give two distinct aliases, so equal names share one
            // alias and the real name is not returned as its own alias.
            var anon = await GFDirect.AnonNames(token, new List<string> { "Smith", "Jones", "Smith" });
            Assert.Equal(2, anon.Values.Distinct().Count());
            Assert.NotEqual("Smith", anon["Smith"]);

            // The same free port is given both to the bridge's constructor and to Start, and every
            // bridge URL below is built from it.
            var port = TestSites.FreePort().ToString();
            var bridge = new GFLocal(port);
            await bridge.Start(token, port);
            var pair = new StringContent("{\"Kit1Identifier\":\"K1\",\"Kit2Identifier\":\"M7\",\"TagText\":\"Brick wall\"}", Encoding.UTF8, "application/json");
            await new HttpClient().PostAsync("http://localhost:" + port + "/Match/AssociateTag", pair);
            Assert.Contains("Brick wall", await bridge.MyTags());
            dynamic tags = await GFDirect.MatchTags(token, "K1", new List<string> { "M7" });
            Assert.Equal("Brick wall", (string)tags.Data[0].TagText);
            Assert.Contains("Person", (await bridge.AnonNames(new List<string> { "Smith" }))["Smith"]);
            var renew = "http://localhost:" + port + "/GF/RenewToken";
            // Renewal with an empty body must be refused with 401. Only the call carrying the
            // current token returns a new one, which replaces token for the upload below, and the
            // tag must still be readable afterwards.
            Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await new HttpClient().PostAsync(renew, new StringContent("{}", Encoding.UTF8, "application/json"))).StatusCode);
            token = await (await new HttpClient().PostAsync(renew, new StringContent("{\"Token\":\"" + token + "\"}", Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync();
            Assert.Contains("Brick wall", await bridge.MyTags());
            await bridge.Stop();

            // BeginSynctoGF returns an upload id that both SyncToGF and EndSynctoGF take.
            // EndSynctoGF answers with the item count as text, here "2" for the two match rows.
            var upload = await GFDirect.BeginSynctoGF(token, "Match", "K1");
            await GFDirect.SyncToGF(token, upload, new List<object> { new { MatchID = "M7" }, new { MatchID = "M8" } });
            Assert.Equal("2", await GFDirect.EndSynctoGF(token, upload));
        }
    }
}
