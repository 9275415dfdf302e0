// Stand-in for the Aliyun OSS client and service, whose library the NuGet registry here does not
// serve: a put writes the object to <OSS_ROOT>/<endpoint's host>/<bucket>/<key> on this machine.
// No network and no credential check.
#region

using System;
using System.IO;
using System.Threading.Tasks;

#endregion

namespace Aliyun.OSS {
    public class OssClient {
        private string _hostFolder;

        public OssClient(string endpoint, string accessKeyId, string accessKeySecret) {
            string root = Environment.GetEnvironmentVariable("OSS_ROOT");
            if (String.IsNullOrEmpty(root)) {
                root = "oss";
            }
            _hostFolder = Path.Combine(Path.GetFullPath(root), new Uri(endpoint).Host);
        }

        public IAsyncResult BeginPutObject(
            string bucketName,
            string key,
            Stream content,
            ObjectMetadata metadata,
            AsyncCallback callback,
            object state) {
            // The task runs off the caller's thread and its AsyncState is state.
            Task put = Task.Factory.StartNew(s => PutObject(bucketName, key, content), state);
            if (callback != null) {
                put.ContinueWith(t => callback(t));
            }
            return put;
        }

        public void EndPutObject(IAsyncResult asyncResult) {
            ((Task)asyncResult).GetAwaiter().GetResult();
        }

        private void PutObject(string bucketName, string key, Stream content) {
            // As on the service, the bucket must already exist.
            string bucketFolder = Path.Combine(_hostFolder, bucketName);
            if (!Directory.Exists(bucketFolder)) {
                throw new DirectoryNotFoundException("No such bucket: " + bucketName);
            }
            string path = Path.Combine(bucketFolder, key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream file = File.Create(path)) {
                content.CopyTo(file);
            }
        }
    }
}
