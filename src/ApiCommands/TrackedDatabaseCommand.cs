/*
 * Implements a document store over HTTP under /api/tracked_db, kept in one SQL table per schema
 * named tsd_ followed by the schema with its slashes removed. The path gives the schema, the
 * database name and optionally a document id; the method and id then choose an action. The actions
 * are reading one document or a whole database, replacing or deleting one document, applying a
 * multi-document delta with conflict checks, creating a database through its id '' row, listing
 * databases, and deleting databases. Data changes are announced through System.RaiseCometEvent as
 * a [type, data] pair. A path matching neither pattern returns null.
 */
using System;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Quatezo.Emulator.ApiCommands
{
    public class TrackedDatabaseCommand : JsonCommand
    {
        /// <summary>
        /// Matches paths that carry a document id: group 1 is the schema (it may contain slashes),
        /// group 2 the database and group 3 the id, which may be empty. For
        /// /api/tracked_db/shared/sie-423/profiles/abc, group 1 is greedy but neither later group
        /// may contain a slash, so the result is schema shared/sie-423, database profiles, id abc.
        /// </summary>
        private static Regex _tdbRE1 = new Regex(@"^/api/tracked_db/(?:([-\w_/]+)/)([-\w_]+)/([-\w_\.@~%]*)$", RegexOptions.Compiled);
        /// <summary>
        /// Tried only when the first pattern fails, for paths ending in the database name with no
        /// id; the name may be empty, as in /api/tracked_db/s/. A trailing slash after a database,
        /// as in /api/tracked_db/s/profiles/, matches the first pattern with an empty id and is
        /// handled as a database-level path.
        /// </summary>
        private static Regex _tdbRE2 = new Regex(@"^/api/tracked_db/(?:([-\w_/]+)/)([-\w_]*)$", RegexOptions.Compiled);

        public TrackedDatabaseCommand(EmulatedSystem system, ArmadaDatabase database, LogDatabase logDatabase)
            : base(system, database, logDatabase)
        {
        }

        protected override JToken GetResponseJson(HttpServerRequest request)
        {
            string request_text;
            // The body is read up front for every method, because PUT and POST documents, delta
            // requests and DELETE name lists all come from it.
            using (Stream s = request.GetRequestStream())
            using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
                request_text = sr.ReadToEnd();

            // session_key is used only as source_session_key in the change events raised below.
            var api_key = request.QueryString["session_key"];
            var match_id = request.QueryString["match_id"];
            var method = request.Method;

            bool found = false;
            JToken response = null;

            string db_name;
            string schema;
            string id;
            Match m = _tdbRE1.Match(request.Path);
            if (m.Success)
            {
                schema = m.Groups[1].Value;
                db_name = m.Groups[2].Value;
                id = m.Groups[3].Value;
            }
            else
            {
                m = _tdbRE2.Match(request.Path);
                if (m.Success)
                {
                    id = "";
                    schema = m.Groups[1].Value;
                    db_name = m.Groups[2].Value;
                }
                else
                {
                    // Paths matching neither pattern yield null instead of the ok=false reply
                    // built at the end.
                    return null;
                }
            }
            // schema name like shared/sie-423 turned into tsd_sharedsie-423
            schema = schema.Replace("/", "");
            var tbl_name = "tsd_" + schema;
            var now = DateTime.UtcNow;
            // The "s" format gives a sortable UTC stamp such as yyyy-MM-ddTHH:mm:ss, stored in the
            // added column of every row inserted by this request.
            var stamp = now.ToString("s");
            // The delta branch can take the description from the body when it is absent from the
            // query string, and database creation supplies a default.
            var description = request.QueryString["description"];

            // Set by the branch that changes data. One event is raised after all branches when
            // both are non-null; database deletes raise their own events instead.
            string comet_type = null;
            JToken comet_data = null;
            // operations
            if (id != "")
            {
                if (method == "GET")
                {
                    // Of the ids beginning with an underscore, only _all_docs is handled; any
                    // other such id leaves response null and gets the generic reply.
                    if (id.StartsWith("_"))
                    {
                        if (id == "_all_docs")
                        {
                            // Selects every live document except the database's own row, which has
                            // an empty id.
                            var rows = Database.SqlExec(tbl_name,
                                "SELECT id, content FROM \"%s\" WHERE db_name = @a AND id != '' AND deleted = ''",
                                new[] { db_name });
                            // A null result counts as not found and gives the No such database
                            // reply. An empty result is still a database if its id '' row exists.
                            found = (rows != null);
                            // A created database holds its own row (id '') even before any document.
                            if (found && (rows.Count > 0 || Database.SqlExec(tbl_name,
                                "SELECT id FROM \"%s\" WHERE db_name = @a AND id = '' AND deleted = ''",
                                new[] { db_name }).Count > 0))
                            {
                                // The reply is a bare array of document contents; a document's id
                                // appears only if it is stored inside the content.
                                var r = new JArray();
                                foreach (var row in rows)
                                {
                                    var c = JObject.Parse((string)row["content"]);
                                    // The hostname document of the networks database is served
                                    // with hostname rebuilt from Flavor.InternalName, a dash and
                                    // the root device serial, for example X-123 for name X and
                                    // serial 123, whatever value was stored.
                                    if (db_name == "networks" && (string)row["id"] == "hostname")
                                    {
                                        c["hostname"] =Flavor.InternalName + "-" + System.RootDevice.SerialNumber;
                                    }
                                    r.Add(c);
                                }
                                response = r;
                            }
                            else
                            {
                                response = new JObject{
                                    {"ok", false},
                                    {"error", "No such database"},
                                };
                            }
                        }
                    }
                    else
                    {
                        // Looks up one live document. Zero matching rows and more than one
                        // matching row both produce No such document.
                        var rows = Database.SqlExec(tbl_name,
                            "SELECT id, content FROM \"%s\" WHERE db_name = @a AND id = @b AND deleted = ''",
                            new[] { db_name, id });
                        found = (rows != null);
                        if (found && rows.Count == 1)
                        {
                            var c = JObject.Parse((string)rows[0]["content"]);
                            if ((string)rows[0]["id"] == "hostname" && db_name == "networks")
                            {
                                c["hostname"] =Flavor.InternalName + "-" + System.RootDevice.SerialNumber;
                            }
                            response = c;
                        }
                        else
                        {
                            response = new JObject{
                                {"ok", false},
                                {"error", "No such document"},
                            };
                        }
                    }
                }
                else if (method == "POST" && id == "_delta")
                {
                    // The delta body holds old and new objects keyed by document id. In old, null
                    // means the document must not exist yet; in new, null means it is to be
                    // deleted.
                    var request_token = JObject.Parse(request_text);
                    var d_old = (JObject)request_token["old"];
                    var d_new = (JObject)request_token["new"];
                    // A description in the body is used only when the query string gave none.
                    if (description == null && request_token.Property("description") != null)
                    {
                        description = (string)request_token["description"];
                    }
                    string err = null;


                    if (err == null)
                    {
                        // These two loops require old and new to list exactly the same ids. The
                        // first mismatch becomes the error, and then no document is touched.
                        foreach (var kv in d_old)
                        {
                            var dname = kv.Key;
                            var ov = kv.Value;
                            if (d_new.Property(dname) == null)
                            {
                                err = dname + " in old not in new";
                                break;
                            }
                        }
                        if (err == null)
                        {
                            foreach (var kv in d_new)
                            {
                                var dname = kv.Key;
                                var ov = kv.Value;
                                if (d_old.Property(dname) == null)
                                {
                                    err = dname + " in new not in old";
                                    break;
                                }
                            }
                        }
                    }
                    if (err == null)
                    {
                        var change_deltas = new JObject();
                        bool changed = false;
                        // The ids are processed in order inside one transaction. The first
                        // conflict sets err and returns false, so the remaining ids are skipped.
                        Database.Transaction(() =>
                        {
                            foreach (var kv in d_old)
                            {
                                var dname = kv.Key;
                                var old_value = kv.Value;
                                var new_value = d_new.Property(dname).Value;
                                string doc_to_del = null;
                                JToken doc_to_ins = null;
                                var rows = Database.SqlExec(tbl_name,
                                    "SELECT content FROM \"%s\" WHERE db_name = @a AND id = @b AND deleted = ''",
                                    new[] { db_name, dname });
                                // An id with more than one live row is a conflict before the kind
                                // of change is even considered.
                                if (rows.Count > 1)
                                {
                                    err = "Conflict at " + dname;
                                    return false;
                                }
                                // The nulls decide the change: old null inserts, new null deletes,
                                // and both present updates. For id a with old null and new {x:1},
                                // no live row may exist, and {x:1} is inserted.
                                if (old_value.Type == JTokenType.Null)
                                {
                                    // inserting doc
                                    if (rows.Count == 0)
                                    {
                                        doc_to_ins = new_value;
                                        change_deltas[dname] = new_value;
                                    }
                                    else
                                    {
                                        err = string.Format("Conflict at {0}, insert on existing", dname);
                                        return false;
                                    }
                                }
                                else if(new_value.Type == JTokenType.Null)
                                {
                                    if (rows.Count > 0)
                                    {
                                        // deleting doc
                                        doc_to_del = dname;
                                        change_deltas[dname] = JValue.CreateNull();
                                    }
                                    else
                                    {
                                        err = string.Format("Conflict at {0}, delete on nonexisting", dname);
                                        return false;
                                    }
                                }
                                else
                                {
                                    // updating doc
                                    JObject new_doc;
                                    // An update starts from the stored content, or from an empty
                                    // object when no row exists. It then overwrites only the
                                    // properties named in old.
                                    if (rows.Count == 1)
                                    {
                                        new_doc = JObject.Parse((string)rows[0]["content"]);
                                    }
                                    else if (rows.Count == 0)
                                    {
                                        new_doc = new JObject();
                                    }
                                    else
                                    {
                                        err = string.Format("Internal error at {0}, multiple existing", dname);
                                        return false;
                                    }
                                    // Property names come from old and values from new. For
                                    // example, stored {x:1,y:2}, old {x:1} and new {x:5} give
                                    // {x:5,y:2}. A property that new sets to null is kept as an
                                    // explicit null, and properties present only in new are not
                                    // copied.
                                    foreach (var prop in (JObject)old_value)
                                    {
                                        var pname = prop.Key;
                                        var xxx = prop.Value;
                                        if (new_value[pname].Type == JTokenType.Null)
                                        {
                                            // property removed
                                            new_doc[pname] = JValue.CreateNull();
                                        }
                                        else
                                        {
                                            new_doc[pname] = new_value[pname];
                                        }
                                    }
                                    // An update is carried out as a delete of the live row
                                    // followed by an insert of the merged document with this
                                    // request's stamp.
                                    doc_to_del = dname;
                                    doc_to_ins = new_doc;
                                }
                                // The delete always runs before the insert, so at most one live
                                // row remains for the id.
                                if (doc_to_del != null)
                                {
                                    Database.SqlExec(tbl_name,
                                        "DELETE FROM \"%s\" WHERE db_name = @a AND id = @b AND deleted = ''",
                                        new[] { db_name, doc_to_del });
                                    changed = true;
                                }
                                if (doc_to_ins != null)
                                {
                                    Database.SqlExec(tbl_name,
                                        "INSERT INTO \"%s\" (db_name, id, content, added) VALUES (@a, @b, @c, @d)",
                                        new[] { db_name, dname, doc_to_ins.ToString(Newtonsoft.Json.Formatting.None), stamp });
                                    changed = true;
                                }
                            }
                            return true;
                        });
                        // The delta event is raised only when every id was processed without error
                        // and at least one row was written; it carries old and new exactly as
                        // sent.
                        if (err == null && changed)
                        {
                            comet_type = "#tracked_db_delta";
                            comet_data = new JObject{
                                {"schema", schema},
                                {"db", db_name},
                                {"source_session_key", api_key},
                                {"description", description},
                                {"old", d_old},
                                {"new", d_new},
                            };
                        }

                        // ok mirrors err, and the error text names the first conflict, for example
                        // "Conflict at a, insert on existing".
                        response = new JObject{
                            {"ok",  err == null},
                            {"error", err == null ? JValue.CreateNull() :  new JValue(err) },
                        };
                    }  
                }
                else
                {
                    // Handles any other method on a single document. The current content is
                    // captured for the event and the live row removed; PUT or POST then inserts
                    // the body as the new content, while DELETE leaves the document removed. Other
                    // methods leave response null.
                    if (method == "POST" || method == "PUT" || method == "DELETE")
                    {
                        JToken comet_old = null;
                        JToken comet_new = null;
                        {
                            var rows = Database.SqlExec(tbl_name,
                                "SELECT content FROM \"%s\" WHERE db_name = @a AND id = @b AND deleted = ''",
                                new[] { db_name, id });
                            found = (rows != null);
                            if (found)
                            {
                                comet_old = new JObject();
                                comet_new = new JObject();
                                comet_new[id] = JValue.CreateNull();
                                // old holds the previous content, or null when the id had no row.
                                // new starts as null, which remains its value for DELETE.
                                comet_old[id] = rows.Count == 0 ? JValue.CreateNull() : JObject.Parse((string)rows[0]["content"]);
                            }
                        }
                        if (found)
                        {
                            var rows = Database.SqlExec(tbl_name,
                                "DELETE FROM \"%s\" WHERE db_name = @a AND id = @b AND deleted = ''",
                                new[] { db_name, id });
                            {
                                // The reply is ok=true even when no row existed, so deleting an
                                // absent document still succeeds.
                                response = new JObject{
                                    {"ok", true},
                                };
                            }
                        }
                        if (found)
                        {
                            if (method == "PUT" || method == "POST")
                            {
                                // The raw body text is stored as the content and parsed again only
                                // to fill the event's new value.
                                Database.SqlExec(tbl_name,
                                    "INSERT INTO \"%s\" (db_name, id, content, added) VALUES (@a, @b, @c, @d)",
                                    new[] { db_name, id, request_text, stamp });

                                {
                                    comet_new[id] = JObject.Parse(request_text);
                                }
                            }
                        }
                        if (found)
                        {
                            comet_type = "#tracked_db_delta";
                            comet_data = new JObject{
                                {"schema", schema},
                                {"db", db_name},
                                {"source_session_key", api_key},
                                {"description", description},
                                {"old", comet_old},
                                {"new", comet_new},
                            };
                        }
                    }
                }
            }
            else if (method == "GET")
            {
                // A database-level GET serves only _all_dbs; any other name falls through to the
                // generic reply.
                if (db_name == "_all_dbs")
                {
                    // Lists each database whose row has an id equal to match_id, which defaults to
                    // '' (the row written on creation). The reply therefore maps each database
                    // name to its creation content.
                    var m_id = match_id ?? "";
                    var rows = Database.SqlExec(tbl_name,
                        "SELECT db_name, content FROM \"%s\" WHERE id = @a AND deleted = ''",
                        new[] { m_id });
                    found = (rows != null);
                    if (found)
                    {
                        response = new JObject();
                        foreach (var row in rows)
                        {
                            ((JObject)response)[(string)row["db_name"]] = JObject.Parse((string)row["content"]);
                        };
                    }
                }
            }
            else if (method == "PUT")
            {
                // The body becomes the content of the database's own row with id ''. The
                // description defaults to one naming the database but is not included in the
                // create event.
                description = description ?? string.Format("Create database '{0}'", db_name);
                Database.SqlExec(tbl_name,
                    "INSERT INTO \"%s\" (db_name, id, content, added) VALUES (@a, @b, @c, @d)",
                    new[] { db_name, "", request_text, stamp });

                response = new JObject {
                    { "ok", true },
                };
                comet_type = "#tracked_db_create";
                // The create event carries only the schema and database name.
                comet_data = new JObject{
                    { "schema", schema },
                    { "db", db_name },
                };
            }
            else if (method == "DELETE")
            {
                JArray db_names;
                // A body lists the databases to delete as a JSON array, for example ["a","b"];
                // with no body, only the database from the path is deleted.
                if (request_text != null && request_text.Length > 0)
                {
                    db_names = JArray.Parse(request_text);
                }
                else
                {
                    db_names = new JArray(new JValue(db_name));
                }

                // found is set without any check; names that have no live rows are reported in
                // nondeleted instead.
                found = true;

                JArray _deleted = new JArray();
                JArray _nondeleted = new JArray();
                JArray _deleted_events = new JArray();
                Database.Transaction(() =>
                {
                    foreach (string name in db_names)
                    {
                        // The selected rows are kept so the delete event can carry the removed
                        // contents.
                        var rows = Database.SqlExec(tbl_name,
                            "SELECT * FROM \"%s\" WHERE db_name = @a AND deleted = ''",
                            new[] { name });
                        if (rows == null || rows.Count == 0)
                        {
                            _nondeleted.Add(new JValue(name));
                        }
                        else
                        {
                            Database.SqlExec(tbl_name,
                                "DELETE FROM \"%s\" WHERE db_name = @a AND deleted = ''",
                                new[] { name });
                            _deleted.Add(new JValue(name));
                            _deleted_events.Add(new JObject{
                                { "schema", schema },
                                { "db", name },
                                { "deleted", rows },
                            });
                        }
                    }
                    return true;
                });
                // Each deleted database is announced, once the deletes are committed.
                foreach (var deleted_event in _deleted_events)
                {
                    System.RaiseCometEvent("[[\"#tracked_db_delete\", " + deleted_event.ToString(Newtonsoft.Json.Formatting.None) + "]]");
                }

                // For example, with ["a","b"] where only a had rows, the reply is requested [a,b],
                // deleted [a], nondeleted [b].
                response = new JObject{
                    { "requested", db_names },
                    { "deleted", _deleted},
                    { "nondeleted", _nondeleted },
                };
            }
            if (comet_type != null && comet_data != null)
            {
                // The event string is a JSON array holding one [type, data] pair, for example
                // [["#tracked_db_create", {...}]].
                System.RaiseCometEvent("[[\"" + comet_type + "\", " + comet_data.ToString(Newtonsoft.Json.Formatting.None) + "]]");
            }
            // Reached when no branch produced a reply, such as for an unhandled method, an
            // unhandled underscore id, or a GET on a database other than _all_dbs.
            if (response == null) {
                response = new JObject
                {
                    { "ok", false },
                    { "msg", "The request was not processed" },
                    { "url", request.Path },
                };
            }
            return response;
        }
    }
}
