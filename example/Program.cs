/*
 * Uploads each named file to the given bucket through the chosen region's uploader, using the file
 * name as the object key, then prints one line per completion callback and waits at most five
 * seconds for all of them.
 */
#region

using System;
using System.IO;
using System.Threading;

#endregion

namespace Calrorel.Network.Example {
    public static class Program {
        public static void Main(string[] args) {
            if (args.Length < 3 || (args[0] != "sh" && args[0] != "sg")) {
                Console.Error.WriteLine("usage: example <sh|sg> <bucket> <file>...");
                Environment.Exit(2);
            }
            AliyunOSSUploader uploader = AliyunOSSUploaderUtility.get(
                args[0] == "sh" ? AliyunOSSUploaderUtility.E_TYPE.E_TYPE_SH : AliyunOSSUploaderUtility.E_TYPE.E_TYPE_SG);
            // One count per file path, since the first two arguments are the region and the
            // bucket; each callback signals exactly once.
            CountdownEvent done = new CountdownEvent(args.Length - 2);
            for (int i = 2; i < args.Length; i++) {
                // Only the file name is kept, so two paths ending in the same name upload to the
                // same key.
                string key = Path.GetFileName(args[i]);
                uploader.Upload(args[1], key, args[i], success => {
                    Console.WriteLine(key + (success ? " uploaded" : " not uploaded"));
                    done.Signal();
                });
            }
            // An empty file never calls back, so the wait is bounded.
            done.Wait(TimeSpan.FromSeconds(5));
        }
    }
}
