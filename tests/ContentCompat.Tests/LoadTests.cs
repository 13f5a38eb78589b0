/*
 * Checks plugin startup and its logging: registration with the Essentials mod, patches found
 * without warnings, a timestamp on every debug line, timing lines around a scene change to the
 * town, and content routine timing before the single import. The logs are shared and grow as tests
 * run, so tests that look at new output take start.Log.Length first and read only the text after
 * it.
 */
using Obeliskial_Essentials;
using UnityEngine;
using Xunit;

namespace ContentCompat.Tests
{
    /// <summary>The load, the timing logs and the debug log.</summary>
    [Collection("start")]
    public class LoadTests
    {
        private readonly StartFixture start;

        public LoadTests(StartFixture start) { this.start = start; }

        [Fact]
        public void Plugin_registers_with_the_dependency_mod_and_finds_every_patched_method()
        {
            // Each registered entry is an argument array whose first element is the mod name.
            Assert.Contains(Essentials.RegisteredMods, args => (string)args[0] == "Obeliskial Content");
            Assert.Contains("[Info:Obeliskial Content (Compat)] Obeliskial Content (Compat) initialized", start.Log);
            Assert.Contains("patched SceneManager.LoadScene (timing)", start.DebugLog);
            // Any warning line in the debug log fails the test, covering a patch target that was
            // not found.
            Assert.DoesNotContain("WARN", start.DebugLog);
        }

        [Fact]
        public void Debug_log_has_every_line_with_its_time()
        {
            // Trimming the trailing newline first keeps Split from producing an empty last line
            // that would fail the timestamp match.
            string[] lines = start.DebugLog.TrimEnd('\n').Split('\n');
            Assert.Contains("] === Awake: plugin loaded, v3 manual patch ===", lines[0]);
            // Every line must begin with a bracketed hh:mm:ss.fff time and a space.
            Assert.All(lines, line => Assert.Matches(@"^\[\d\d:\d\d:\d\d\.\d{3}\] ", line));
        }

        [Fact]
        public void Scene_change_to_the_town_logs_each_timing_in_order()
        {
            // Only log text written after this offset is examined.
            int from = start.Log.Length;
            new GameManager().ChangeScene("Town");
            new GameObject("Town").AddComponent<TownManager>().Start();
            string log = start.Log.Substring(from);
            string[] expected =
            {
                "[Timing] CleanInstantiatedCardData: ", "[Timing] ReleaseCache: ", "[Timing] pre-load 'Town' (unload+frames): ",
                "[Timing] scene 'Town' loaded in ", "ms (requested 'Town')", "[Timing] sync LoadScene('Town'): ", "[Timing] town init: "
            };
            // Each search starts from the previous hit, so a part found earlier in the text counts
            // as out of order; two parts may sit on one line, as "loaded in" and "ms (requested".
            int at = 0;
            foreach (string part in expected)
            {
                at = log.IndexOf(part, at);
                Assert.True(at >= 0, "missing or out of order: " + part);
            }

            // Called on their own, outside a scene change, the two methods add no log text.
            from = start.Log.Length;
            start.Game.CleanInstantiatedCardData();
            start.Game.ReleaseCache();
            Assert.Equal("", start.Log.Substring(from));
        }

        [Fact]
        public void Content_routine_timing_is_logged_once_before_the_import()
        {
            string log = start.Log;
            Assert.Contains("[Timing] loaded: 2 CardDataNew, 2 CardRealtimeData, 9 traits, 1 subclasses", log);
            // The content routine timing must appear before the import line.
            Assert.True(log.IndexOf("[Timing] content routine: steps=") < log.IndexOf("Imported "));
            // Exactly one line mentions "Imported ", so the import ran only once.
            Assert.Single(log.Split('\n'), line => line.Contains("Imported "));
            Assert.Contains("[Timing] import: ", log);
        }
    }
}
