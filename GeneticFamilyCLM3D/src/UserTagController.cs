/*
 * Forwards a request for the user's own tags to the remote service with the stored token, and
 * keeps the token from the reply for later calls.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;

namespace Genetic.Family.CLM3D
{
    [Controller]
    public class UserTagController : GFController
    {
        [HttpPost]
        public async Task<JsonResult> Mine()
        {
            try
            {
                dynamic poster = new System.Dynamic.ExpandoObject();
                poster.Token = Environment.GetEnvironmentVariable("ASPNETCORE_TOKEN");
                dynamic res = await PostAsJsonAsync(baseUrl + "UserTag/Mine", poster);
                dynamic token = res.Token.Value.ToString();
                Environment.SetEnvironmentVariable("ASPNETCORE_TOKEN", token);
                return Json(res);
            }
            catch
            {
                // Any failure, such as a reply without Token, ends in a null result.
                return null;
            }
        }
    }
}
