/*
 * A command-line tool that uploads to an Alibaba Cloud OSS bucket, either one file or the files of
 * one folder, and records progress in a JSON status file. Main reads five arguments and picks an
 * upload method by a mode string. Each method that updates the status file reads it, marks it
 * "uploading", and ends by writing "done" or "error" with a "uploadfail -N" code in msg. All the
 * methods share one static OssClient that is created on first use.
 */
using Aliyun.OSS;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading;

namespace UploadHelper
{
    /// <summary>
    /// Has no instance state; Main creates a new instance for each call only to reach the instance
    /// methods, while the client and credentials are static.
    /// </summary>
    class UploadAliyunBuilder
    {
        /// <summary>
        /// These three constants build the shared OssClient in every upload method; the endpoint
        /// fixes the region used for every bucket named on the command line.
        /// </summary>
        public const string accessKeyId = "YOUR_ACCESS_KEY_ID";
        public const string accessKeySecret = "YOUR_ACCESS_KEY_SECRET";
        public const string endpoint = "oss-cn-shenzhen.aliyuncs.com";

        /// <summary>
        /// Expects filePath, cloud path, status file path, mode and bucket in that order; with
        /// fewer than five arguments it does nothing and writes no status.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length >= 5)
            {
                string filePath = args[0];
                string cloudpath = args[1];
                string statusPath = args[2];
                string mode = args[3];
                string uploadBucket = args[4];
                // Derives a name from the last '/'-separated segment; for "scans/chair/" the split
                // gives ["scans","chair",""], so the empty last part falls back to "chair". Only
                // mode "2" uses it.
                string[] folders = filePath.Split('/');
                string fileName = folders[folders.Length - 1];
                if (string.IsNullOrEmpty(fileName))
                {
                    fileName = folders[folders.Length - 2];
                }
                // "0" uploads one file and tracks status, "1" uploads the JPG files of a folder,
                // "2" uploads a model folder under the derived name, and any other value uploads
                // one file without reading or writing the status file.
                switch (mode)
                {
                    case "0":
                        {
                            new UploadAliyunBuilder().UploadSingle(filePath, cloudpath, uploadBucket, statusPath);
                            break;
                        }


                    case "1":
                        {
                            new UploadAliyunBuilder().UploadMultipart(filePath, cloudpath, uploadBucket, statusPath);
                            break;
                        }
                    case "2":
                        {
                            new UploadAliyunBuilder().UploadMultipart(filePath, cloudpath, uploadBucket, statusPath, fileName);
                            break;
                        }
                    default:
                        {
                            new UploadAliyunBuilder().UploadSingle(filePath, cloudpath, uploadBucket, statusPath, false);
                            break;
                        }
                }
            }
        }
        /// <summary>
        /// Shape of the status JSON file; Json.NET fills it through the parameterless constructor,
        /// which sets every field to "" so fields missing from the file stay non-null.
        /// </summary>
        private class Status
        {
            public string name;
            public string taskType;
            public string state;
            public string msg;
            public Status(string n, string s, string t, string m)
            {
                name = n;
                state = s;
                taskType = t;
                msg = m;
            }
            public Status()
            {
                name = "";
                state = "";
                taskType = "";
                msg = "";
            }
            public Status(string n, string s, string t)
            {
                name = n;
                state = s;
                taskType = t;
                msg = "";
            }
        }
        /// <summary>
        /// Static so one client is reused across every method in the process; each method checks
        /// for null before creating it.
        /// </summary>
        static OssClient client;
        /// <summary>
        /// Folder mode for JPG files; each file goes to cloudpath plus its own name, so cloudpath
        /// is used as a key prefix and should end with '/'.
        /// </summary>
        public bool UploadMultipart(string folderPath, string cloudpath, string uploadBucket, string statusPath)
        {
            //读取Status
            var text = File.ReadAllText(statusPath);
            // The status is rewritten as "uploading" before any work, so a reader of the file sees
            // progress even if the process stops midway.
            var status = JsonConvert.DeserializeObject<Status>(text);
            status.state = "uploading";
            string k = JsonConvert.SerializeObject(status);
            File.WriteAllText(statusPath, k);

            //创建client
            if (client == null)
                client = new OssClient(endpoint, accessKeyId, accessKeySecret);
            //读取目录
            DirectoryInfo directory = new DirectoryInfo(folderPath); 
            FileInfo[] files = null;
            if (directory.Exists)
                files = directory.GetFiles();
            
            // A missing directory and an empty one are both reported as code -1.
            if(files == null || files.Length < 1)
            {
                System.Console.WriteLine("目录有误uploadfail -1");
                //修改Status信息uploadfail -1
                status.msg = "uploadfail -1";
                status.state = "error";
                k = JsonConvert.SerializeObject(status);
                File.WriteAllText(statusPath, k);
                return false;
            }
            try
            {
                for (int i = 0; i < files.Length; i++)
                {
                    // The test is on the end of the full path and is case-sensitive, so "a.JPG" is
                    // skipped; other files are skipped silently, and a folder with no matching
                    // file still ends as "done".
                    if (files[i].FullName.EndsWith("jpg"))
                    {
                        string realCloudPath = cloudpath;
                        // The test is on the full path, so a folder name containing "start" also
                        // sends every JPG in it to the startJPG prefix.
                        if (files[i].FullName.Contains("start"))
                        {
                            // Example: cloudpath "proj/2k/" and file "start_01.jpg" give the key
                            // "proj/startJPG/start_01.jpg"; a cloudpath without "/1k/" or "/2k/"
                            // stays unchanged.
                            realCloudPath = cloudpath.Replace("/1k/", "/startJPG/").Replace("/2k/", "/startJPG/");
                        }
                        PutObjectResult result = null;
                        using (var fs = File.OpenRead(files[i].FullName))
                        {
                            var putRequest = new PutObjectRequest(uploadBucket, realCloudPath + files[i].Name, fs);
                            result = client.PutObject(putRequest);
                        }
                        // Only 200, 201 and 202 count as success; the first other code stops the
                        // loop with -2, and files uploaded before it remain in the bucket.
                        if (result.HttpStatusCode != System.Net.HttpStatusCode.Created && result.HttpStatusCode != System.Net.HttpStatusCode.OK && result.HttpStatusCode != System.Net.HttpStatusCode.Accepted)
                        {
                            status.msg = "uploadfail -2";
                            status.state = "error";
                            k = JsonConvert.SerializeObject(status);
                            File.WriteAllText(statusPath, k);
                            System.Console.WriteLine("阿里云上传:失败" + "uploadfail -2");
                            return false;
                        }
                        else
                        {
                            System.Console.WriteLine("阿里云上传:" + files[i].Name + "成功");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from opening a file or from the client ends the whole folder
                // upload with -3, with no retry.
                status.msg = "uploadfail -3";
                status.state = "error";
                k = JsonConvert.SerializeObject(status);
                File.WriteAllText(statusPath, k);
                System.Console.WriteLine("阿里云上传:失败" + e.ToString());
                return false;
            }
            {//文件全部传输成功   
                //传输成功
                {//修改Status信息uploading --> done
                    // Reached only after every file has been handled without an early return.
                    status.state = "done";
                    k = JsonConvert.SerializeObject(status);
                    File.WriteAllText(statusPath, k);
                    System.Console.WriteLine("全部上传成功");
                    return true;
                }
            }
        }
        /// <summary>
        /// Model folder mode: every file is renamed to fileName plus its own extension, so the
        /// folder's files land together under cloudpath + fileName + "/".
        /// </summary>
        public bool UploadMultipart(string folderPath, string cloudpath, string uploadBucket, string statusPath,string fileName)
        {
            //读取Status
            var text = File.ReadAllText(statusPath);
            var status = JsonConvert.DeserializeObject<Status>(text);
            status.state = "uploading";
            string k = JsonConvert.SerializeObject(status);
            File.WriteAllText(statusPath, k);

            //创建client
            if (client == null)
                client = new OssClient(endpoint, accessKeyId, accessKeySecret);
            //读取目录
            DirectoryInfo directory = new DirectoryInfo(folderPath); 
            FileInfo[] files = null;
            if (directory.Exists)
                files = directory.GetFiles();
            
            if(files == null || files.Length < 1)
            {
                System.Console.WriteLine("目录有误uploadfail -1");
                //修改Status信息uploadfail -1
                status.msg = "uploadfail -1";
                status.state = "error";
                k = JsonConvert.SerializeObject(status);
                File.WriteAllText(statusPath, k);
                return false;
            }
            try
            {
                for (int i = 0; i < files.Length; i++)
                {
                    // Takes the text from the last '.' of the full path to the end, dot included;
                    // for "scan.obj" that is ".obj".
                    string fileExt = files[i].FullName.Substring(files[i].FullName.LastIndexOf("."), files[i].FullName.Length - files[i].FullName.LastIndexOf("."));
                    PutObjectResult result = null;
                    // Checked before the extension list, so a preview file of any extension is
                    // uploaded as fileName + "_preview" + extension.
                    if (files[i].Name.Contains("_preview"))
                    {
                        using (var fs = File.OpenRead(files[i].FullName))
                        {
                            // Example: cloudpath "models/", fileName "chair" and
                            // "scan_preview.png" give "models/chair/chair_preview.png".
                            var putRequest = new PutObjectRequest(uploadBucket, cloudpath + fileName + "/"+ fileName+"_preview"+ fileExt, fs);
                            result = client.PutObject(putRequest);
                        }
                        if (result.HttpStatusCode != System.Net.HttpStatusCode.Created && result.HttpStatusCode != System.Net.HttpStatusCode.OK && result.HttpStatusCode != System.Net.HttpStatusCode.Accepted)
                        {
                            status.msg = "uploadfail -2";
                            status.state = "error";
                            k = JsonConvert.SerializeObject(status);
                            File.WriteAllText(statusPath, k);
                            System.Console.WriteLine("阿里云上传:失败" + "uploadfail -2");
                            return false;
                        }
                        else
                        {
                            System.Console.WriteLine("阿里云上传:" + files[i].Name + "成功");
                        }
                    }else if(fileExt.Contains(".jpg") || fileExt.Contains(".fbx") || fileExt.Contains(".obj") || fileExt.Contains(".mtl"))
                    {
                        using (var fs = File.OpenRead(files[i].FullName))
                        {
                            // Example: "scan.obj" becomes "models/chair/chair.obj"; two files with
                            // the same extension map to the same key.
                            var putRequest = new PutObjectRequest(uploadBucket, cloudpath + fileName + "/" + fileName + fileExt, fs);
                            result = client.PutObject(putRequest);
                        }
                        if (result.HttpStatusCode != System.Net.HttpStatusCode.Created && result.HttpStatusCode != System.Net.HttpStatusCode.OK && result.HttpStatusCode != System.Net.HttpStatusCode.Accepted)
                        {
                            status.msg = "uploadfail -2";
                            status.state = "error";
                            k = JsonConvert.SerializeObject(status);
                            File.WriteAllText(statusPath, k);
                            System.Console.WriteLine("阿里云上传:失败" + "uploadfail -2");
                            return false;
                        }
                        else
                        {
                            System.Console.WriteLine("阿里云上传:" + files[i].Name + "成功");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                status.msg = "uploadfail -3";
                status.state = "error";
                k = JsonConvert.SerializeObject(status);
                File.WriteAllText(statusPath, k);
                System.Console.WriteLine("阿里云上传:失败" + e.ToString());
                return false;
            }
            {//文件全部传输成功   
                //传输成功
                {//修改Status信息uploading --> done
                    status.state = "done";
                    k = JsonConvert.SerializeObject(status);
                    File.WriteAllText(statusPath, k);
                    System.Console.WriteLine("全部上传成功");
                    return true;
                }
            }
        }
        /// <summary>
        /// Uploads one file to the exact key cloudpath, which here is the full object name and not
        /// a prefix; with changeStatus false the status object stays null and every status write is
        /// skipped.
        /// </summary>
        public bool UploadSingle(string filePath, string cloudpath, string uploadBucket, string statusPath, bool changeStatus = true)
        {
            Status status = null;
            string k = string.Empty;
            if (changeStatus)
            {
                //读取Status
                var text = File.ReadAllText(statusPath);
                status = JsonConvert.DeserializeObject<Status>(text);
                status.state = "uploading";
                k = JsonConvert.SerializeObject(status);
                File.WriteAllText(statusPath, k);
            }
            //创建client
            if (client == null)
                client = new OssClient(endpoint, accessKeyId, accessKeySecret);
            bool fileExist = false;
            // Waits for the file to appear, polling every 100 ms for up to 100 rounds, about 10
            // seconds in all.
            if (!File.Exists(filePath))
            {
                for (int i = 0; i < 100; i++)
                {
                    Thread.Sleep(100);
                    if (File.Exists(filePath))
                    {
                        fileExist = true;
                        break;
                    }
                }
            }
            else
            {
                fileExist = true;
            }


            // A file that never appears gives -1, the same code the folder methods use for a bad
            // directory.
            if (!fileExist)
            {
                System.Console.WriteLine("目录有误uploadfail -1");
                if (changeStatus)
                {
                    //修改Status信息uploadfail -1
                    status.msg = "uploadfail -1";
                    status.state = "error";
                    k = JsonConvert.SerializeObject(status);
                    File.WriteAllText(statusPath, k);
                }
                return false;
            }
            // Gives the writer a moment to finish before the file is opened; it is opened for
            // reading only, so the open fails while another process still holds the file for
            // writing.
            Thread.Sleep(200);
            bool succ = false;
            int tryTime = 0;
            // Makes at most three attempts; a bad HTTP code and an exception are both treated as a
            // failed attempt and followed by a 200 ms pause, even after the last one.
            while (tryTime < 3 && !succ)
            {
                tryTime++;
                try
                {
                    PutObjectResult result;
                    using (var fs = File.OpenRead(filePath))
                    {
                        // The stream is opened again on each attempt, so every retry uploads from
                        // the start of the file.
                        var putRequest = new PutObjectRequest(uploadBucket, cloudpath, fs);
                        result = client.PutObject(putRequest);
                    }

                    if (result.HttpStatusCode == System.Net.HttpStatusCode.Created ||result.HttpStatusCode == System.Net.HttpStatusCode.OK ||result.HttpStatusCode == System.Net.HttpStatusCode.Accepted)
                    {
                        System.Console.WriteLine("阿里云上传: 成功");
                        succ = true;
                    }
                    else
                    {
                        System.Console.WriteLine("阿里云上传:失败" + "uploadfail -2");
                        Thread.Sleep(200);
                        succ = false;
                    }
                }
                catch (Exception)
                {
                    // The console shows -2 for each failed attempt, while the status file gets -3
                    // only once all attempts are used up.
                    System.Console.WriteLine("阿里云上传:失败" + "uploadfail -2");
                    Thread.Sleep(200);
                    succ = false;
                }
            }
            
            // Reaching here with succ false means all three attempts failed.
            if (!succ)
            {
                if (changeStatus)
                {
                    //修改Status信息uploadfail -3
                    status.msg = "uploadfail -3";
                    status.state = "error";
                    k = JsonConvert.SerializeObject(status);
                    File.WriteAllText(statusPath, k);
                }
                System.Console.WriteLine("阿里云上传:失败" + "uploadfail -3");
                return false;
            }
            //文件传输成功   
            //传输成功
            {
                // With changeStatus false this branch only prints and returns true, leaving the
                // status file as it was.
                if (changeStatus)
                {
                    //修改Status信息uploading --> done
                    status.state = "done";
                    k = JsonConvert.SerializeObject(status);
                    File.WriteAllText(statusPath, k);
                }
                System.Console.WriteLine("全部上传成功");
                return true;
            }
        }


    }
}
