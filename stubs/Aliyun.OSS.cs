// Stand-in for the Aliyun.OSS client library, which no package registry here serves. It holds only
// the members the upload programs call. PutObject does a plain HTTP PUT of the stream to
// http://<bucket>.<endpoint>/<key> and returns the response's status code as it came; the request
// is not signed. HttpClient honours HTTP_PROXY, which is how the programs reach stubs/OssServer.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace Aliyun.OSS
{
    public class OssClient
    {
        private readonly string endpoint;
        private readonly HttpClient http = new HttpClient();

        public OssClient(string endpoint, string accessKeyId, string accessKeySecret)
        {
            this.endpoint = endpoint;
        }

        /// <summary>
        /// A failure to connect throws; the callers catch it.
        /// </summary>
        public PutObjectResult PutObject(PutObjectRequest request)
        {
            string key = string.Join("/", request.Key.Split('/').Select(Uri.EscapeDataString));
            var message = new HttpRequestMessage(HttpMethod.Put, "http://" + request.BucketName + "." + endpoint + "/" + key);
            message.Content = new StreamContent(request.Content);
            using (var response = http.Send(message))
            {
                return new PutObjectResult { HttpStatusCode = response.StatusCode };
            }
        }
    }

    public class PutObjectRequest
    {
        public string BucketName;
        public string Key;
        public Stream Content;

        public PutObjectRequest(string bucketName, string key, Stream content)
        {
            BucketName = bucketName;
            Key = key;
            Content = content;
        }
    }

    public class PutObjectResult
    {
        public HttpStatusCode HttpStatusCode;
    }
}

// Named by a using in src/UploadAliyunBuilder.cs; no member of it is called.
namespace Aliyun.OSS.Common
{
}
