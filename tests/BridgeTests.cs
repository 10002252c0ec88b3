/*
 * Starts a GFLocal bridge on a free port, checks that a POST to /GF/Active answers "Okay", and
 * that Stop clears Running.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Genetic.Family.CLM3D;
using Xunit;

namespace AlnoTro.Tests
{
    public class BridgeTests
    {
        [Fact]
        public async Task BridgeStartsAnswersAndStops()
        {
            var port = TestSites.FreePort().ToString();
            var bridge = new GFLocal(port);
            await bridge.Start("token", port);
            Assert.True(bridge.Running);

            var answer = await new HttpClient().PostAsync("http://localhost:" + port + "/GF/Active", null);
            Assert.Equal("Okay", await answer.Content.ReadAsStringAsync());

            await bridge.Stop();
            Assert.False(bridge.Running);
        }
    }
}
