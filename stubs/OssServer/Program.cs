// Stand-in for the Aliyun OSS service, which can't be reached from here. Usage: OssServer <port> <root>
// The upload programs reach it with HTTP_PROXY=http://127.0.0.1:<port>. A PUT to
// http://<bucket>.<any host>/<key> stores the body at <root>/<bucket>/<key> and answers 200; where
// <root>/<bucket> is no folder it answers 404 and stores nothing.
using System;
using System.IO;
using System.Net;

class OssServer
{
    static void Main(string[] args)
    {
        var listener = new HttpListener();
        // A proxied request carries the bucket's host, so the prefix takes any host.
        listener.Prefixes.Add("http://+:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("OssServer listening on port " + args[0]);
        while (true)
        {
            var context = listener.GetContext();
            var request = context.Request;
            string bucketFolder = Path.Combine(args[1], request.Url.Host.Split('.')[0]);
            if (request.HttpMethod != "PUT")
            {
                context.Response.StatusCode = (int)HttpStatusCode.MethodNotAllowed;
            }
            else if (!Directory.Exists(bucketFolder))
            {
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
            }
            else
            {
                string path = Path.Combine(bucketFolder, Uri.UnescapeDataString(request.Url.AbsolutePath.TrimStart('/')));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var file = File.Create(path))
                {
                    request.InputStream.CopyTo(file);
                }
                context.Response.StatusCode = (int)HttpStatusCode.OK;
            }
            Console.WriteLine(request.HttpMethod + " " + request.Url + " " + context.Response.StatusCode);
            context.Response.Close();
        }
    }
}
