// Stand-in for the Aliyun OSS client library, which the NuGet registry here does not serve:
// only the members that src/AliyunOSS.cs sets.
namespace Aliyun.OSS {
    public class ObjectMetadata {
        public string CacheControl { get; set; }

        public long ContentLength { get; set; }

        public string ContentType { get; set; }
    }
}
