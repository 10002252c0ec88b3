/*
 * Forwards tag association and disassociation requests to a remote service by re-posting the
 * request fields as JSON to paths under baseUrl. A token in the process-wide ASPNETCORE_TOKEN
 * environment variable goes out with each call and is replaced by the token in the reply, so every
 * request shares and rotates one token.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Dynamic;
using System.Threading.Tasks;

namespace Genetic.Family.CLM3D
{
    [Controller]
    public class MatchController : GFController
    {
        [HttpPost]
        public async Task<JsonResult> AssociateTag([FromBody] TagModel m)
        {
            try
            {
                dynamic json = new ExpandoObject();
                json.Kit1Identifier = m.Kit1Identifier;
                json.Kit2Identifier = m.Kit2Identifier;
                json.TagText = m.TagText;
                json.TagShape = m.TagShape;
                json.TagColor = m.TagColor;
                json.KitIdentifierList = m.KitIdentifierList;
                // The token is process-wide state, so concurrent requests can read the same value
                // and overwrite each other's replacement.
                json.Token = Environment.GetEnvironmentVariable("ASPNETCORE_TOKEN");
                dynamic r = await PostAsJsonAsync(baseUrl + "Match/AssociateTag", json);
                // If reading the token fails, the catch runs before the environment variable is
                // overwritten, so the old token stays.
                var token = r.Token.Value.ToString();
                Environment.SetEnvironmentVariable("ASPNETCORE_TOKEN", token);
                return Json(r);
            }
            catch
            {
                // Any exception, including a failed remote call, yields null instead of an error
                // response.
                return null;
            }
        }

        [HttpPost]
        public async Task<JsonResult> DisassociateTag([FromBody] TagModel m)
        {
            try
            {
                dynamic json = new ExpandoObject();
                json.Kit1Identifier = m.Kit1Identifier;
                json.Kit2Identifier = m.Kit2Identifier;
                json.TagText = m.TagText;
                // Only the text, the two kit identifiers and the list are sent here, with no shape
                // or color.
                json.KitIdentifierList = m.KitIdentifierList;
                json.Token = Environment.GetEnvironmentVariable("ASPNETCORE_TOKEN");
                dynamic r = await PostAsJsonAsync(baseUrl + "Match/DisassociateTag", json);
                var token = r.Token.Value.ToString();
                Environment.SetEnvironmentVariable("ASPNETCORE_TOKEN", token);
                return Json(r);

            }
            catch (Exception)
            {
                return null;
            }
        }

    }
}
