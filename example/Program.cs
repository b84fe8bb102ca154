/* Records files of an install folder in its state: Example <folder> <version> <file>... */
using System;
using System.Collections.Generic;
using System.IO;

namespace HotPLauncher.Example {
    public static class Program {
        public static void Main(string[] args) {
            string folder = args[0];
            LocalState state = LocalState.Load(folder);
            state.Version = args[1];
            for (int i = 2; i < args.Length; i++) {
                // Files are named relative to the install folder, as the state keys them.
                FileInfo info = new FileInfo(Path.Combine(folder, args[i]));
                state.Files[args[i]] = new StateEntry {
                    Size = info.Length,
                    MTime = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds()
                };
            }
            state.Save(folder);
            LocalState back = LocalState.Load(folder);
            Console.WriteLine("State: " + LocalState.PathFor(folder));
            Console.WriteLine("Version: " + back.Version);
            foreach (KeyValuePair<string, StateEntry> kv in back.Files) {
                Console.WriteLine(kv.Key + " size " + kv.Value.Size + " mtime " + kv.Value.MTime);
            }
        }
    }
}
