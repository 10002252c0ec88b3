/*
 * Wraps a remote JSON web service in static async calls. Each public method builds an
 * ExpandoObject payload from the caller's token and call-specific fields, then hands it to
 * PostAsJsonAsync, which serializes it, posts it and parses the reply as dynamic. List arguments
 * are serialized into JSON strings before they go into the payload. Every public method catches
 * exceptions and returns null, or an empty dictionary for AnonNames. Insert and End identify an
 * upload by UserUploadID.
 */
using System.Dynamic;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace Genetic.Family.CLM3D
{
    public static class GFDirect
    {
        public async static Task<dynamic> MatchTags(string Token, string KitIdentifier, List<string> MatchKeys = null)
        {
            try
            {
                dynamic data = new ExpandoObject();
                data.Token = Token;
                data.KitIdentifier = KitIdentifier;
                // The list field is added only when there are keys; otherwise the payload has no
                // MatchKitIdentifierList member at all.
                if (MatchKeys != null && MatchKeys.Count > 0)
                {
                    // The list becomes a string first, so the outer body encodes it twice: keys a
                    // and b arrive as the string value "[\"a\",\"b\"]" rather than as an array.
                    data.MatchKitIdentifierList = JsonConvert.SerializeObject(MatchKeys);
                }

                return await PostAsJsonAsync("https://service.example/Kit/TagInfo", data);
            }
            catch (Exception E)
            {

            }
            return null;
        }

        public async static Task<dynamic> MyTags(string Token)
        {
            try
            {
                dynamic data = new ExpandoObject();
                data.Token = Token;
                return await PostAsJsonAsync("https://service.example/UserTag/Mine", data);
            }
            catch (Exception E)
            {
            }
            return null;

        }


        public async static Task<Dictionary<string,string>> AnonNames(string Token, List<string> Names)
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();
            try
            {
                dynamic data = new ExpandoObject();
                data.Token = Token;
                data.NameList = JsonConvert.SerializeObject(Names);
                var res = await PostAsJsonAsync("https://service.example/Person/AnonNames", data);
                // The reply's AnonNames member is turned back into text and parsed as a
                // string-to-string map; if the request or the parsing throws, the empty dictionary
                // created above is returned instead.
                ret = JsonConvert.DeserializeObject<Dictionary<string, string>>(res.AnonNames.ToString());
            }
            catch(Exception E)
            {
            }
            return ret;
        }


        public async static Task<string> BeginSynctoGF(string Token, string UploadType, string guid)
        {
            try
            {
                dynamic data = new ExpandoObject();
                data.Token = Token;
                data.UploadType = UploadType;
                data.KitIdentifier = guid;
                // The dynamic reply is converted to string at runtime, and a failed conversion
                // lands in the catch and yields null.
                return await PostAsJsonAsync("https://service.example/UserUpload/Begin", data);
            }
            catch (Exception E)
            {
            }
            return null;
        }

        public async static Task<string> EndSynctoGF(string Token, string UserUploadID)
        {
            try
            {
                dynamic data = new ExpandoObject();
                data.Token = Token;
                data.UserUploadID = UserUploadID;
                return await PostAsJsonAsync("https://service.example/UserUpload/End", data);
            }
            catch(Exception E)
            {
            }
            return null;
        }

        public async static Task<dynamic> SyncToGF(string Token, string UserUploadID, List<object> Matches = null)
        {
            try
            {
                dynamic data = new ExpandoObject();
                data.Token = Token;
                data.UserUploadID = UserUploadID;

                // Source is the same fixed text on every insert, while JSON is left out when
                // Matches is null or empty.
                data.Source = "DNAGedcom Client";
                if(Matches != null && Matches.Count > 0 )
                    data.JSON = JsonConvert.SerializeObject(Matches);

                return await PostAsJsonAsync("https://service.example/UserUpload/Insert", data);
            }
            catch(Exception E)
            {
                
            }
            return null;
        }



        private async static Task<dynamic> PostAsJsonAsync(string url, dynamic data)
        {
            HttpClient httpClient = new HttpClient();
            // The ExpandoObject's member names become the JSON keys exactly as written, for
            // example Token and KitIdentifier.
            StringContent content = new StringContent(JsonConvert.SerializeObject(data));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            // The URL passes through Sites.Url before posting, and the body is read without
            // checking the HTTP status code.
            var res = await httpClient.PostAsync(Sites.Url(url), content);
            var s = res.Content.ReadAsStringAsync().Result;
            // Deserializing to dynamic yields a Json.NET token, so callers read members such as
            // res.AnonNames by name.
            return JsonConvert.DeserializeObject<dynamic>(s);
        }
    }
}
