/*
 * Forwards a tag lookup for a kit and its matches to the remote service with the stored token,
 * then keeps the token from the reply for the next call.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;

namespace Genetic.Family.CLM3D
{
    [Controller]
    public class KitController : GFController
    {
        [HttpPost]
        public async Task<JsonResult> TagInfo([FromBody] KitModel m)
        {
            try
            {
                dynamic poster = new System.Dynamic.ExpandoObject();
                poster.KitIdentifier = m.KitIdentifier;
                poster.MatchKitIdentifierList = m.MatchKitIdentifierList;
                poster.Token = Environment.GetEnvironmentVariable("ASPNETCORE_TOKEN");
                dynamic res = await PostAsJsonAsync(baseUrl + "Kit/TagInfo", poster);
                dynamic token = res.Token.Value.ToString();
                // Replaces the stored token, so the next forwarded call sends the one just
                // returned.
                Environment.SetEnvironmentVariable("ASPNETCORE_TOKEN", token);
                return Json(res);
            }
            catch
            {
                return null;
            }
        }
    }
}
