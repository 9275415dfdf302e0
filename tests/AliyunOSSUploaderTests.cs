/*
 * These tests drive the shared Shanghai uploader against a temporary folder tree that puts are
 * written into. The static constructor points OSS_ROOT at a fresh folder and creates the single
 * "bucket" folder before any test runs. Each test queues uploads with callbacks that record
 * "key:success" into its own list. WaitFor then blocks until enough results arrive and checks
 * their exact order.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

#endregion

namespace Calrorel.Network.Tests {
    public class AliyunOSSUploaderTests {
        private static readonly string s_bucketFolder;

        private readonly List<string> _results = new List<string>();

        /// <summary>
        /// OSS_ROOT is set before any test fetches an uploader from this class.
        /// </summary>
        static AliyunOSSUploaderTests() {
            string root = Path.Combine(Path.GetTempPath(), "oss-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("OSS_ROOT", root);
            // This folder name must match the Shanghai endpoint's host, because puts land under
            // root/host/bucket/key. The "missing" bucket used below has no folder, so puts to it
            // fail.
            s_bucketFolder = Path.Combine(root, "oss-cn-shanghai.aliyuncs.com", "bucket");
            Directory.CreateDirectory(s_bucketFolder);
        }

        private static AliyunOSSUploader Shanghai {
            get {
                return AliyunOSSUploaderUtility.get(AliyunOSSUploaderUtility.E_TYPE.E_TYPE_SH);
            }
        }

        /// <summary>
        /// Callbacks arrive on another thread, so each append happens under the list's lock and is
        /// pulsed to wake WaitFor.
        /// </summary>
        private AliyunOSSUploader.OnUploadFinishCallback Record(string key) {
            return success => {
                lock (_results) {
                    _results.Add(key + ":" + success);
                    Monitor.PulseAll(_results);
                }
            };
        }

        /// <summary>
        /// The loop re-checks the count after each pulse, and each wait times out after ten
        /// seconds. The final Equal compares the whole list, so both order and count must match.
        /// </summary>
        private void WaitFor(params string[] expected) {
            lock (_results) {
                while (_results.Count < expected.Length) {
                    Assert.True(Monitor.Wait(_results, TimeSpan.FromSeconds(10)), "callback timed out");
                }
                Assert.Equal(expected, _results);
            }
        }

        [Fact]
        public void GetGivesOneUploaderPerRegion() {
            Assert.NotNull(Shanghai);
            Assert.Same(Shanghai, Shanghai);
            AliyunOSSUploader singapore = AliyunOSSUploaderUtility.get(AliyunOSSUploaderUtility.E_TYPE.E_TYPE_SG);
            Assert.NotNull(singapore);
            Assert.Same(singapore, AliyunOSSUploaderUtility.get(AliyunOSSUploaderUtility.E_TYPE.E_TYPE_SG));
            Assert.NotSame(Shanghai, singapore);
            // A value outside the two named regions yields null.
            Assert.Null(AliyunOSSUploaderUtility.get((AliyunOSSUploaderUtility.E_TYPE)2));
            // The private worker thread is read by reflection to show it is a background thread,
            // so it cannot keep the process alive.
            FieldInfo worker = typeof(AliyunOSSUploader).GetField("_taskMaintanceThread", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.True(((Thread)worker.GetValue(singapore)).IsBackground);
        }

        [Fact]
        public void UploadBytesStoresEachInQueueOrder() {
            for (int i = 0; i < 3; i++) {
                Shanghai.Upload("bucket", "bytes/" + i, new byte[] { (byte)i, 7 }, Record("bytes/" + i));
            }
            WaitFor("bytes/0:True", "bytes/1:True", "bytes/2:True");
            for (int i = 0; i < 3; i++) {
                Assert.Equal(new byte[] { (byte)i, 7 }, File.ReadAllBytes(Path.Combine(s_bucketFolder, "bytes", i.ToString())));
            }
        }

        [Fact]
        public void UploadFileStoresItsBytesAndAnUnreadableFileCallsBackFalse() {
            string fileName = Path.GetTempFileName();
            File.WriteAllBytes(fileName, new byte[] { 1, 2, 3 });
            // The missing source file is queued first. The expected order shows it reports false
            // before the next upload, and no object is created for it.
            Shanghai.Upload("bucket", "unreadable", Path.Combine(s_bucketFolder, "no-such-file"), Record("unreadable"));
            Shanghai.Upload("bucket", "file", fileName, Record("file"));
            WaitFor("unreadable:False", "file:True");
            Assert.False(File.Exists(Path.Combine(s_bucketFolder, "unreadable")));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(s_bucketFolder, "file")));
        }

        [Fact]
        public void FailedPutOrThrowingCallbackFreesTheWorker() {
            // This callback throws and records nothing. The two later uploads must still complete,
            // so neither a throwing callback nor a failed put stops the worker.
            Shanghai.Upload("bucket", "throws", new byte[] { 1 }, success => {
                throw new InvalidOperationException();
            });
            Shanghai.Upload("missing", "lost", new byte[] { 1 }, Record("lost"));
            Shanghai.Upload("bucket", "after-failure", new byte[] { 1 }, Record("after-failure"));
            WaitFor("lost:False", "after-failure:True");
        }

        [Fact]
        public void InvalidTaskGetsNoCallback() {
            // An empty payload and an empty bucket name are expected to produce no callback at
            // all. Only the third upload is recorded.
            Shanghai.Upload("bucket", "empty", new byte[0], Record("empty"));
            Shanghai.Upload("", "no-bucket", new byte[] { 1 }, Record("no-bucket"));
            Shanghai.Upload("bucket", "after-invalid", new byte[] { 1 }, Record("after-invalid"));
            WaitFor("after-invalid:True");
        }
    }
}
