/*
 * Takes an uploaded multipart form, stores the first part's bytes as a local file on the emulated
 * system under the file name it carries, and echoes the same bytes back as text/plain. Unlike
 * JsonCommand subclasses, this handler catches nothing, so a failed read or a malformed form
 * propagates to whatever calls Dispatch.
 */
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace Quatezo.Emulator.ApiCommands
{
   public class ReadLocalFileCommand : ApiCommand
   {


      public ReadLocalFileCommand(EmulatedSystem system, ArmadaDatabase database, LogDatabase logDatabase)
              : base(system, database, logDatabase)
      {
      }
      /// <summary>
      /// These regexes are per-instance fields, unlike the static copies in ImportSetupCommand.
      /// </summary>
      Regex _boundaryRE = new Regex("boundary=(.+)$", RegexOptions.Compiled);
      Regex _filenameRE = new Regex("filename=\"([^\"]+)\"", RegexOptions.Compiled);

      public override void Dispatch(HttpServerRequest request)
      {
         // read the request body
         var length = request.ContentLength;
         // The loop reads until ContentLength bytes have arrived, since one Read may return fewer.
         // A stream that ends early throws EndOfStreamException out of Dispatch.
         var data = new byte[length];
         var offset = 0;
         using (var instream = request.GetRequestStream())
         {
            while (offset < length)
            {
               var bytesRead = instream.Read(data, offset, length - offset);
               if (bytesRead <= 0) throw new EndOfStreamException();
               offset += bytesRead;
            }
         }

         // The Armada SPA posts form-data.  Decode it.
         var contentType = request.Headers["Content-Type"];
         // The boundary is everything after "boundary=" in the Content-Type header.
         var match = _boundaryRE.Match(contentType);
         var boundary = match.Groups[1].Value;
         var formData = MultipartDecoder.Decode(data, boundary);
         if (formData.Length == 0)
         {
            // No complete part, such as a truncated upload.
            using (var response = request.CreateResponse())
            {
               response.StatusCode = HttpStatusCode.InternalServerError;
               response.StatusDescription = "Internal Server Error";
               response.SendResponse();
            }
            return;
         }

         // Only the first part is used; later parts are ignored.
         var contentDispositionHeader = formData[0].Item1["Content-Disposition"];
         match = _filenameRE.Match(contentDispositionHeader);
         var filename = match.Groups[1].Value;
         var filedata = formData[0].Item2;

         // The file is stored before any response is built, so a later failure in writing the
         // reply does not undo the store.
         this.System.PutLocalFile(filename, filedata);

         using (var response = request.CreateResponse())
         {
            response.StatusCode = HttpStatusCode.OK;
            response.StatusDescription = "OK";
            response.ContentType = "text/plain";
            // The response body is the uploaded bytes themselves, so its length equals the stored
            // file's length.
            response.ContentLength = filedata.Length;
            using (var outstream = response.OpenResponseStream())
               outstream.Write(filedata, 0, filedata.Length);
         }
      }
   }
}
