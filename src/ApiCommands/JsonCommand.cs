/*
 * Base for commands whose reply is a JSON document. A subclass only supplies GetResponseJson.
 * Dispatch turns its result into a compact UTF-8 JSON body with status 200. Any exception or a
 * null result becomes a bodiless 500 Internal Server Error.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq; // Uses JToken

namespace Quatezo.Emulator.ApiCommands
{
   public abstract class JsonCommand : ApiCommand
   {
      public JsonCommand(EmulatedSystem system, ArmadaDatabase database, LogDatabase logDatabase)
         : base(system, database, logDatabase)
      {
      }

      public override void Dispatch(HttpServerRequest request)
      {
         using (var response = request.CreateResponse())
         {
            JToken json = null;
            // Every exception from the subclass is swallowed, so the client only ever sees the 500
            // below and the error detail goes nowhere.
            try
            {
               json = GetResponseJson(request);
            }
            catch (System.Exception)
            {
            }

            // No ContentLength or body is set on this path; the response is only disposed.
            if (json == null)
            {
               response.StatusCode = HttpStatusCode.InternalServerError;
               response.StatusDescription = "Internal Server Error";
               return;
            }
            // Formatting.None gives compact JSON, and ContentLength is the UTF-8 byte count, not
            // the character count.
            var bytes = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
            response.StatusCode = HttpStatusCode.OK;
            response.StatusDescription = "OK";
            response.ContentLength = bytes.Length;
            response.ContentType = "application/json";
            using (var outstream = response.OpenResponseStream())
               outstream.Write(bytes, 0, bytes.Length);
         }
      }

      protected abstract JToken GetResponseJson(HttpServerRequest request);
   }
}
