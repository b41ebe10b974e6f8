/*
 * Answers a sign-out request with a fixed {"result": true} JSON body; it reads nothing from the
 * request and changes no state.
 */
using Newtonsoft.Json; // Contains JSON
using Newtonsoft.Json.Linq; // Contains JToken and JArray

namespace Quatezo.Emulator.ApiCommands
{
   public class SignOutCommand : JsonCommand
   {
      public SignOutCommand( EmulatedSystem system,ArmadaDatabase database, LogDatabase logDatabase) 
         : base( system,database, logDatabase)
      {
      }

      protected override JToken GetResponseJson(HttpServerRequest request)
      {
         return new JObject(new JProperty("result", true));
      }
   }
}
