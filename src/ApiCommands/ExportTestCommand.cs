/*
 * Serves a test's stored setup records as a downloadable JSON array. The test id and an optional
 * download name come from the request path, and the id selects the rows. Each row's content is
 * parsed into an object, and the objects are reordered with summary records first and the rest by
 * sort_order, then renumbered. An id with no rows gets a bare 404.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Quatezo.Emulator.ApiCommands
{
    public class ExportTestCommand : ApiCommand
    {
        public ExportTestCommand(EmulatedSystem system, ArmadaDatabase database, LogDatabase logDatabase)
            : base(system, database, logDatabase)
        {
        }

        public override void Dispatch(HttpServerRequest request)
        {
            // For "/api/test/abc/export", group 1 is "abc" and group 2 is empty; for
            // "/api/test/abc/export/run.sxr", group 2 is "run.sxr".
            Match match = _re.Match(request.Path);
            string sie_id = match.Groups[1].Value;
            string requested_file_name = match.Groups[2].Value;
            if (requested_file_name.Length == 0)
            {
                requested_file_name = null;
            }

            string actual_file_name = sie_id + ".sxr";
            // With no name in the path the download is announced as the id plus ".sxr", for
            // example "abc.sxr".
            string announced_file_name = requested_file_name ?? actual_file_name;

            JArray sxr = _get_sxr(sie_id);
            if (sxr == null)
            {
                using (HttpServerResponse response = request.CreateResponse())
                {
                    response.StatusCode = HttpStatusCode.NotFound;
                    response.StatusDescription = "Not Found";
                    response.SendResponse();
                }
                return;
            }

            // The whole array is serialized up front so that ContentLength can be set exactly.
            byte[] response_bytes = Encoding.UTF8.GetBytes(sxr.ToString());
            using (HttpServerResponse response = request.CreateResponse())
            {
                response.StatusCode = HttpStatusCode.OK;
                response.StatusDescription = "OK";
                response.ContentLength = response_bytes.Length;
                response.ContentType = "application/json";
                response.Headers["Content-Disposition"] = "attachment; filename=\"" + announced_file_name + "\"";
                using (var stream = response.OpenResponseStream())
                {
                    stream.Write(response_bytes, 0, response_bytes.Length);
                }
            }
        }

        /// <summary>
        /// Returns null when the query yields no rows, which the caller turns into a 404; otherwise
        /// each row's content column is parsed as a JSON object and then ordered.
        /// </summary>
        private JArray _get_sxr(String sie_id)
        {
            JArray json = this.Database.SqlExec("tsd_setups", "SELECT content FROM \"%s\" WHERE db_name = @a AND id != '' AND deleted = ''", sie_id);
            if (json != null && json.Count > 0)
            {
                JArray records = new JArray();
                foreach (JObject setup_spec in json)
                {
                    records.Add(JObject.Parse(setup_spec["content"].ToString()));
                }
                return setup_spec_user_order(records);
            }
            return null;
        }

        private static JArray setup_spec_user_order(JArray setup)
        {
            var lst = new System.Collections.Generic.List<JObject>();
            for (int i = 0; i < setup.Count; ++i)
            {
                lst.Add((JObject)setup[i]);
            }

            // A stable sort, so records that compare equal keep their stored order.
            lst = lst.OrderBy(rec => rec, _comparer).ToList();
            setup = new JArray();
            for (int j = 0; j < lst.Count; ++j)
            {
                JObject rec = lst[j];
                // Overwrites each stored sort_order with the record's new position, so output
                // numbering is 0, 1, 2 without gaps. For example, a summary plus records with
                // sort_order 5, 2 and none come out as summary 0, then 1 (was 2), 2 (was 5) and 3
                // (had none).
                rec["sort_order"] = new JValue(j);
                setup.Add(rec);
            }

            return setup;
        }

        private static readonly SetupSpecComparer _comparer = new SetupSpecComparer();
        private static readonly Regex _re = new Regex(@"^/api/test/([-a-zA-Z0-9_]+)/export(?:/([^/]+))?$", RegexOptions.Compiled);

        private class SetupSpecComparer : System.Collections.Generic.IComparer<JObject>
        {
            public int Compare(JObject a, JObject b)
            {
                // Only a category exactly equal to "summary" counts; a record without a category
                // property is a non-summary.
                bool a_is_summary = a.Property("category") != null && a["category"].ToString() == "summary";
                bool b_is_summary = b.Property("category") != null && b["category"].ToString() == "summary";
                if (a_is_summary)
                {
                    if (b_is_summary) { return 0; }

                    // summaries before non-summaries
                    return -1;
                }
                else if (b_is_summary)
                {
                    return 1;
                }


                // A record without sort_order keeps Int32.MaxValue and sorts after all numbered
                // ones. One whose sort_order isn't an integer gets 0 from the failed TryParse,
                // which puts it ahead of records with positive numbers.
                int a_order = Int32.MaxValue;
                int b_order = Int32.MaxValue;
                if (a.Property("sort_order") != null)
                {
                    Int32.TryParse(a["sort_order"].ToString(), out a_order);
                }
                if (b.Property("sort_order") != null)
                {
                    Int32.TryParse(b["sort_order"].ToString(), out b_order);
                }

                return a_order.CompareTo(b_order);
            }
        }
    }
}
