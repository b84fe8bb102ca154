/*
 * Defines the data shapes an updater passes around: a release manifest of files, the
 * latest-release record, per-file install state and download progress. Only LocalState has
 * behaviour. Load reads .hotp/state.json into a case-insensitive map, and Save writes that map
 * back through a temporary file. Both use the Json helpers, which share one serializer setup and
 * read loosely typed values as defaults rather than failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace HotPLauncher {
    /* One piece of a ManifestFile; no line of the library reads a member of it. */
    public sealed class ChunkInfo {
    }

    public sealed class ManifestFile {
        public string Path;
        public long Size;
        public string Hash;
        public List<ChunkInfo> Chunks = new List<ChunkInfo>();
    }

    public sealed class Manifest {
        public string Version = "";
        public string Notes = "";
        public string Created = "";
        public List<ManifestFile> Files = new List<ManifestFile>();
        /// <summary>
        /// Compared case-sensitively, unlike LocalState.Files, so two paths that differ only in
        /// letter case count as separate members.
        /// </summary>
        public HashSet<string> Packed = new HashSet<string>(StringComparer.Ordinal);
    }

    public sealed class LatestInfo {
        public long LauncherSize;
        public string Version = "";
        public string ManifestPath = "";
        public string Notes = "";
        public string LauncherHash = "";
        public string LauncherPath = "";
    }

    public sealed class StateEntry {
        public long Size;
        public long MTime;
        public string Hash = "";
    }

    /* Per-install record of known files, kept in .hotp/state.json. */
    public sealed class LocalState {
        public string Version = "";
        /// <summary>
        /// Keys ignore case, so Data/a.pak and data/A.pak share one entry, and on Load the later
        /// key in the JSON wins.
        /// </summary>
        public Dictionary<string, StateEntry> Files = new Dictionary<string, StateEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// For installDir C:\Game this gives C:\Game\.hotp\state.json.
        /// </summary>
        public static string PathFor(string installDir) {
            return System.IO.Path.Combine(installDir, ".hotp", "state.json");
        }

        /// <summary>
        /// Never throws for a bad file. A missing file yields an empty state. A parse or conversion
        /// error stops reading but returns whatever was filled before it, possibly a Version with
        /// only some Files.
        /// </summary>
        public static LocalState Load(string installDir) {
            LocalState state = new LocalState();
            string path = PathFor(installDir);
            if (!File.Exists(path)) return state;
            try {
                JavaScriptSerializer serializer = Json.Make();
                Dictionary<string, object> root = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
                state.Version = Json.Str(root, "version");
                object files;
                // If "files" is absent or not an object, the state keeps no files, and individual
                // non-object entries are skipped.
                if (root != null && root.TryGetValue("files", out files) && files is Dictionary<string, object>) {
                    foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)files) {
                        Dictionary<string, object> entry = kv.Value as Dictionary<string, object>;
                        if (entry != null) {
                            state.Files[kv.Key] = new StateEntry {
                                Size = Json.Long(entry, "s"),
                                MTime = Json.Long(entry, "t"),
                                Hash = Json.Str(entry, "h")
                            };
                        }
                    }
                }
            } catch (Exception) {
            }
            return state;
        }

        public void Save(string installDir) {
            Dictionary<string, object> files = new Dictionary<string, object>();
            foreach (KeyValuePair<string, StateEntry> kv in Files) {
                files[kv.Key] = new Dictionary<string, object> {
                    { "s", kv.Value.Size },
                    { "t", kv.Value.MTime },
                    { "h", kv.Value.Hash }
                };
            }
            Dictionary<string, object> root = new Dictionary<string, object> {
                { "version", Version },
                { "files", files }
            };
            string path = PathFor(installDir);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            // The new text goes to path.tmp first, as UTF-8 without a byte order mark, so a failed
            // write leaves the previous state.json as it was.
            File.WriteAllText(path + ".tmp", Json.Make().Serialize(root), new UTF8Encoding(false));
            // File.Move throws when the target exists, so the old file is removed first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(path + ".tmp", path);
        }
    }

    public static class Json {
        public static JavaScriptSerializer Make() {
            // Raising MaxJsonLength lets large JSON text deserialize instead of exceeding the
            // default length limit.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
        }

        public static string Str(Dictionary<string, object> d, string k) {
            object value;
            // A null map, a missing key or a JSON null all read as an empty string, never null.
            if (d == null || !d.TryGetValue(k, out value) || value == null) return "";
            return Convert.ToString(value);
        }

        public static long Long(Dictionary<string, object> d, string k) {
            object value;
            if (d == null || !d.TryGetValue(k, out value) || value == null) return 0L;
            // A non-numeric value such as "abc" makes Convert.ToInt64 throw, and Load's catch
            // absorbs it.
            return Convert.ToInt64(value);
        }
    }

    public sealed class UpdateProgress {
        public double Fraction;
        public long BytesDone;
        public long BytesTotal;
        public double BytesPerSecond;
        public string Status = "";
    }
}
