/*
 * Queues uploads of byte data to object storage buckets and runs them one at a time on a
 * background worker thread. AliyunOSSUploaderUtility lazily builds one AliyunOSSUploader for each
 * endpoint choice, and all of them use the same credentials. Each Upload call puts a Task on a
 * locked queue. The worker takes tasks off that queue whenever the shared AutoResetEvent is
 * signaled and starts an asynchronous put. UploadCallback then reports the result, closes the
 * stream and signals the event again, and because the event is static, every uploader instance
 * waits on the same signal.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Aliyun.OSS;

#endregion

namespace Calrorel.Network {
    public static class AliyunOSSUploaderUtility {
        private const string accessKeyId = "YOUR_ACCESS_KEY_ID";
        private const string accessKeySecret = "YOUR_ACCESS_KEY_SECRET";
        private const string endpoint_sh = "https://oss-cn-shanghai.aliyuncs.com";
        private const string endpoint_sg = "https://oss-ap-southeast-1.aliyuncs.com";

        public enum E_TYPE {
            E_TYPE_SH,
            E_TYPE_SG
        }

        private static AliyunOSSUploader s_uploader_sh = null;
        private static AliyunOSSUploader s_uploader_sg = null;

        /// <summary>
        /// Each enum value gets one uploader, which is made on its first request and reused after
        /// that, so each has a single worker thread. A value outside the two cases returns null.
        /// </summary>
        public static AliyunOSSUploader get(E_TYPE type) {
            if (type == E_TYPE.E_TYPE_SH) {
                if (s_uploader_sh == null) {
                    s_uploader_sh = new AliyunOSSUploader(endpoint_sh, accessKeyId, accessKeySecret);
                }
                return s_uploader_sh;
            } else if (type == E_TYPE.E_TYPE_SG) {
                if (s_uploader_sg == null) {
                    s_uploader_sg = new AliyunOSSUploader(endpoint_sg, accessKeyId, accessKeySecret);
                }
                return s_uploader_sg;
            }
            return null;
        }
    }

    public class AliyunOSSUploader {
        /// <summary>
        /// Holds the task whose put is in flight. The worker sets it, and UploadCallback clears it,
        /// as does the worker when it drops an invalid task.
        /// </summary>
        private Task _currentTask;

        private Queue<Task> _taskList = new Queue<Task>();

        private Thread _taskMaintanceThread;

        private OssClient _client;

        public delegate void OnUploadFinishCallback(bool success);

        public AliyunOSSUploader(string endpoint, string accessKeyId, string accessKeySecret) {
            _client = new OssClient(endpoint, accessKeyId, accessKeySecret);

            // The worker loops forever, so it is a background thread that lets the process exit.
            _taskMaintanceThread = new Thread(ProcessTaskFunc);
            _taskMaintanceThread.IsBackground = true;
            _taskMaintanceThread.Start();
        }

        public void Upload(
            string bucketName,
            string keyName,
            string uploadFileName,
            OnUploadFinishCallback callback = null) {
            // A file that cannot be read is never queued; its callback is called with false at once.
            try {
                byte[] data = File.ReadAllBytes(uploadFileName);
                Upload(bucketName, keyName, data, callback);
            } catch (Exception) {
                if (callback != null) {
                    callback.Invoke(false);
                }
            }
        }

        /// <summary>
        /// This only enqueues the work. Task wraps the byte array in a MemoryStream, so the upload
        /// happens later on the worker thread and the callback reports its result.
        /// </summary>
        public void Upload(string bucketName, string keyName, byte[] uploadData, OnUploadFinishCallback callback = null) {
            Task task = new Task(uploadData, bucketName, keyName, callback);
            lock (_taskList) {
                _taskList.Enqueue(task);
            }
        }

        private void ProcessTaskFunc() {
            while (true) {
                // The event starts signaled and each successful wait resets it. After starting a
                // put, the worker keeps timing out every 10 ms until UploadCallback sets the event
                // again, which keeps one put in flight at a time.
                if (_event.WaitOne(10)) {
                    if (_taskList.Count > 0) {
                        lock (_taskList) {
                            _currentTask = _taskList.Dequeue();
                        }
                        // An invalid task is dropped without calling its callback, and the event
                        // is set again so the next task can run.
                        if (_currentTask.isValid) {
                            ObjectMetadata options = new ObjectMetadata();
                            options.CacheControl = "No-Cache";
                            // The length is taken from the whole stream, which for a fresh
                            // MemoryStream equals the byte count, for example 1024 for a 1 KB
                            // array.
                            options.ContentLength = _currentTask.dataStream.Length;
                            options.ContentType = "application/octet-stream";
                            _client.BeginPutObject(
                                _currentTask.bucketName,
                                _currentTask.keyName,
                                _currentTask.dataStream,
                                options,
                                UploadCallback,
                                null);
                        } else {
                            _currentTask = null;
                            _event.Set();
                        }
                    } else {
                        // An empty queue re-arms the event, so the worker polls about every 10 ms
                        // until something is enqueued.
                        _event.Set();
                    }
                }
            }
        }

        private void UploadCallback(IAsyncResult ar) {
            // EndPutObject throws when the put failed, and any exception type turns success to
            // false.
            bool success = true;
            try {
                _client.EndPutObject(ar);
            } catch (Exception) {
                success = false;
            } finally {
                // The stream is closed and the event set in finally, so a failed upload or a
                // throwing callback still frees the worker for the next task.
                try {
                    _currentTask.dataStream.Close();
                    if (_currentTask.cb != null) {
                        _currentTask.cb.Invoke(success);
                    }
                } finally {
                    _currentTask = null;
                    _event.Set();
                }
            }
        }

        /// <summary>
        /// Describes one upload that cannot change after construction: the data stream, the bucket,
        /// the key and an optional callback.
        /// </summary>
        private class Task {
            private Stream _dataStream;

            public Stream dataStream {
                get {
                    return _dataStream;
                }
            }

            private string _bucketName;

            public string bucketName {
                get {
                    return _bucketName;
                }
            }

            private OnUploadFinishCallback _cb = null;

            public OnUploadFinishCallback cb {
                get {
                    return _cb;
                }
            }

            private string _keyName;

            public string keyName {
                get {
                    return _keyName;
                }
            }

            public Task(Stream stream, string bktName, string keyName, OnUploadFinishCallback callback = null) {
                _dataStream = stream;
                _bucketName = bktName;
                _keyName = keyName;
                _cb = callback;
            }

            public Task(byte[] data, string bktName, string keyName, OnUploadFinishCallback callback = null) {
                _dataStream = new MemoryStream(data);
                _bucketName = bktName;
                _keyName = keyName;
                _cb = callback;
            }

            public bool isValid {
                get {
                    // The key name is not checked here. A stream of length zero, for example one
                    // built from an empty array, makes the task invalid.
                    return _dataStream != null && _dataStream.Length > 0 && !String.IsNullOrEmpty(_bucketName);
                }
            }
        }
        /// <summary>
        /// This event is static, so every uploader instance shares it. A put started by one
        /// instance holds back the workers of all instances until UploadCallback sets the event.
        /// </summary>
        private static AutoResetEvent _event = new AutoResetEvent(true);
    }
}
