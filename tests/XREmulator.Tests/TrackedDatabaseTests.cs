/*
 * Exercises the tracked database API, where Call adds the "/api/tracked_db/users/" prefix:
 * creating and deleting databases, reading and writing documents, and applying deltas. A delta
 * pairs "old" and "new" values per document id. A null in old means the document must not exist,
 * and a null in new deletes it. The first test reads the event stream alongside to check that each
 * change raises its event in order. The second checks that a delta with any conflict leaves the
 * database as it was.
 */
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Quatezo.Emulator.Tests
{
    [Collection("Emulator")]
    public class TrackedDatabaseTests
    {
        readonly Emulator _emulator;

        public TrackedDatabaseTests(Emulator emulator)
        {
            _emulator = emulator;
        }

        JToken Call(HttpMethod method, string path, string body = null) => _emulator.Json(method, "/api/tracked_db/users/" + path, body);

        [Fact]
        public void DocumentsAndDatabasesChangeAndEachChangeRaisesItsEvent()
        {
            using (var events = _emulator.OpenEvents())
            {
                // The stream subscribes to later events only once it has sent the opening ones.
                events.Next("#device_add");
                Assert.True((bool)Call(HttpMethod.Put, "prefs", "{\"title\":\"Preferences\"}")["ok"]);
                Assert.Contains("\"db\":\"prefs\"", events.Next("#tracked_db_create"));
                // A new database starts with no documents.
                Assert.Empty(Call(HttpMethod.Get, "prefs/_all_docs"));

                Call(HttpMethod.Put, "prefs/units", "{\"speed\":\"km/h\"}");
                // A single PUT of a document is announced as a delta whose "new" part holds that
                // document.
                Assert.Contains("\"new\":{\"units\":{\"speed\":\"km/h\"}}", events.Next("#tracked_db_delta"));
                Call(HttpMethod.Post, "prefs/theme", "{\"dark\":true}");
                Assert.Equal("km/h", (string)Call(HttpMethod.Get, "prefs/units")["speed"]);
                // POST also stores a document, so the database now holds units and theme.
                Assert.Equal(2, Call(HttpMethod.Get, "prefs/_all_docs").Count());

                var delta = Call(HttpMethod.Post, "prefs/_delta", "{\"old\":{\"units\":{\"speed\":\"km/h\"}},\"new\":{\"units\":{\"speed\":\"mph\"}}}");
                Assert.True((bool)delta["ok"]);
                Assert.Equal("mph", (string)Call(HttpMethod.Get, "prefs/units")["speed"]);
                // The theme POST raised its own delta first; reading past it finds the next delta,
                // the one made by _delta.
                Assert.Contains("\"new\":{\"units\":{\"speed\":\"mph\"}}", events.Next("\"theme\"") + events.Next("#tracked_db_delta"));

                // _all_dbs with an empty match_id lists the databases keyed by name, each with the
                // title given when it was created.
                Assert.Equal("Preferences", (string)Call(HttpMethod.Get, "_all_dbs?match_id=")["prefs"]["title"]);

                Assert.True((bool)Call(HttpMethod.Delete, "prefs/theme")["ok"]);
                Assert.Equal("No such document", (string)Call(HttpMethod.Get, "prefs/theme")["error"]);

                Call(HttpMethod.Put, "themes", "{}");
                // Deleting at the root with a JSON array of names removes several databases and
                // lists the ones deleted; each raises its own delete event, in the same order.
                Assert.Equal(new[] { "prefs", "themes" }, Call(HttpMethod.Delete, "", "[\"prefs\",\"themes\"]")["deleted"].Values<string>());
                Assert.Contains("\"db\":\"prefs\"", events.Next("#tracked_db_delete"));
                Assert.Contains("\"db\":\"themes\"", events.Next("#tracked_db_delete"));
                Assert.Equal("No such database", (string)Call(HttpMethod.Get, "prefs/_all_docs")["error"]);
            }
        }

        [Fact]
        public void DeltaRefusesConflictsAndChangesNothing()
        {
            Call(HttpMethod.Put, "conflicts/kept", "{\"v\":1}");

            Assert.Equal("Conflict at kept, insert on existing",
                (string)Call(HttpMethod.Post, "conflicts/_delta", "{\"old\":{\"kept\":null},\"new\":{\"kept\":{\"v\":2}}}")["error"]);
            Assert.Equal("Conflict at gone, delete on nonexisting",
                (string)Call(HttpMethod.Post, "conflicts/_delta", "{\"old\":{\"gone\":{\"v\":1}},\"new\":{\"gone\":null}}")["error"]);
            // Here "kept" matches its old value, but "other" is deleted without existing, so the
            // whole delta is refused.
            Assert.False((bool)Call(HttpMethod.Post, "conflicts/_delta", "{\"old\":{\"kept\":{\"v\":1}},\"new\":{\"kept\":{\"v\":3},\"other\":null}}")["ok"]);
            // A conflict after a change that went through takes that change back.
            Assert.False((bool)Call(HttpMethod.Post, "conflicts/_delta", "{\"old\":{\"added\":null,\"kept\":null},\"new\":{\"added\":{\"v\":1},\"kept\":{\"v\":2}}}")["ok"]);
            // "added" does not exist, showing that its insert was undone.
            Assert.Equal("No such document", (string)Call(HttpMethod.Get, "conflicts/added")["error"]);

            // After four refused deltas, kept still holds its first value.
            Assert.Equal(1, (int)Call(HttpMethod.Get, "conflicts/kept")["v"]);
        }
    }
}
