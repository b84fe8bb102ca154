/*
 * Tests for LocalState and the Json helpers, each run in a fresh temp install folder. LoadFrom
 * puts raw text where Load expects state.json, so the tests can check how Load handles broken or
 * partial state as well as what Save wrote. The tests show that failed or partial reads give
 * defaults rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace HotPLauncher.Tests {
    public class LocalStateTests {
        // Each test gets its own install folder.
        static string NewDir() {
            string dir = Path.Combine(Path.GetTempPath(), "hotp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Writes json (none when null) as an install's state.json and loads it.
        static LocalState LoadFrom(string json) {
            string dir = NewDir();
            if (json != null) {
                // The state file sits in a .hotp subfolder, which is made only when there is JSON,
                // so the null case has no state file at all.
                Directory.CreateDirectory(Path.Combine(dir, ".hotp"));
                File.WriteAllText(LocalState.PathFor(dir), json);
            }
            return LocalState.Load(dir);
        }

        [Fact]
        public void SaveWritesStateJsonWithoutBomAndReplacesIt() {
            string dir = NewDir();
            LocalState state = new LocalState { Version = "1" };
            state.Save(dir);
            state.Version = "2";
            state.Save(dir);
            byte[] bytes = File.ReadAllBytes(Path.Combine(dir, ".hotp", "state.json"));
            // A first byte of '{' shows no UTF-8 byte order mark comes before the JSON.
            Assert.Equal((byte)'{', bytes[0]);
            Assert.Contains("\"version\":\"2\"", System.Text.Encoding.UTF8.GetString(bytes));
            // A second Save must not leave its temporary file behind.
            Assert.False(File.Exists(LocalState.PathFor(dir) + ".tmp"));
        }

        [Fact]
        public void LoadReadsBackWhatSaveWrote() {
            string dir = NewDir();
            LocalState state = new LocalState { Version = "1.2" };
            state.Files["Data/a.pak"] = new StateEntry { Size = 5, MTime = 7, Hash = "ab" };
            state.Save(dir);
            LocalState back = LocalState.Load(dir);
            Assert.Equal("1.2", back.Version);
            // Looking up a differently cased key works, so Files compares keys ignoring case.
            StateEntry entry = back.Files["data/A.PAK"];
            Assert.Equal(new object[] { 5L, 7L, "ab" }, new object[] { entry.Size, entry.MTime, entry.Hash });
        }

        [Fact]
        public void JsonHelpersReadNullAndMissingAsDefaults() {
            Dictionary<string, object> d = Json.Make().Deserialize<Dictionary<string, object>>("{\"s\":null}");
            Assert.Equal("", Json.Str(d, "s"));
            Assert.Equal(0L, Json.Long(d, "s"));
            Assert.Equal(0L, Json.Long(d, "missing"));
            Assert.Equal("", Json.Str(null, "s"));
        }

        [Fact]
        public void LoadReadsStateOverTheDefaultLengthLimit() {
            // 2,200,000 characters, beyond the default limit the test name refers to.
            string hash = new string('a', 2200000);
            Assert.Equal(hash, LoadFrom("{\"files\":{\"a\":{\"h\":\"" + hash + "\"}}}").Files["a"].Hash);
        }

        /// <summary>
        /// Each expected value is "version|key=size,...". In the fifth case the text size of b
        /// drops b and also c after it. In the last case "A" overwrites "a" but keeps the first
        /// spelling of the key.
        /// </summary>
        [Theory]
        [InlineData(null, "|")]
        [InlineData("not json", "|")]
        [InlineData("{\"version\":\"1\",\"files\":[1]}", "1|")]
        [InlineData("{\"version\":\"1\",\"files\":{\"a\":1,\"b\":{\"s\":2}}}", "1|b=2")]
        [InlineData("{\"version\":\"1\",\"files\":{\"a\":{\"s\":1},\"b\":{\"s\":\"abc\"},\"c\":{\"s\":3}}}", "1|a=1")]
        [InlineData("{\"files\":{\"a\":{\"s\":1},\"A\":{\"s\":2}}}", "|a=2")]
        public void LoadRules(string json, string expected) {
            LocalState state = LoadFrom(json);
            Assert.Equal(expected, state.Version + "|" + string.Join(",", state.Files.Select(kv => kv.Key + "=" + kv.Value.Size)));
        }
    }
}
