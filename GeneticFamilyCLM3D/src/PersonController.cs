/*
 * Both actions relay a request to a remote service, attaching a token held in the process
 * environment variable. Each replaces that variable with the token from the reply, so every call
 * sends whatever the previous successful call received.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;

namespace Genetic.Family.CLM3D
{
   [Controller]
   public class PersonController : GFController
   {
      public async Task<JsonResult> Mine()
      {
         try
         {
            dynamic poster = new System.Dynamic.ExpandoObject();
            poster.Token = Environment.GetEnvironmentVariable("ASPNETCORE_TOKEN");
            dynamic res = await PostAsJsonAsync(baseUrl + "Person/Mine", poster);
            // If the reply has no Token, this line throws, and the variable keeps its old value.
            dynamic token = res.Token.Value.ToString();
            Environment.SetEnvironmentVariable("ASPNETCORE_TOKEN", token);
            return Json(res);
         }
         catch
         {
            // Any exception here, from the post or from reading the token, returns null instead of
            // JSON.
            return null;
         }
      }
      [HttpPost]
      public async Task<JsonResult> AnonNames([FromBody]PersonAnonModel m)
      {
         try
         {
            dynamic poster = new System.Dynamic.ExpandoObject();
            // NameList is sent as its string form.
            poster.NameList = m.NameList.ToString();
            poster.Token = Environment.GetEnvironmentVariable("ASPNETCORE_TOKEN");
            dynamic res = await PostAsJsonAsync(baseUrl + "Person/AnonNames", poster);
            dynamic token = res.Token.Value.ToString();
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
