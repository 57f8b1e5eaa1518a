/*
 * Uploads local files to Aliyun OSS buckets from the command line and records progress in a JSON
 * status file. Main reads four arguments (source path, object key or key prefix, status file path,
 * upload type), picks a bucket and one of three upload routines, and passes the status path along.
 * Each routine reads the Status record, marks it "uploading", lazily creates the shared static
 * OssClient, uploads, and then rewrites the file with either state "done" or state "error" plus a
 * fail code in msg. UploadSingle can skip the status file entirely, which Main does for any upload
 * type other than "0", "1" or "2".
 */
using Aliyun.OSS;
using Aliyun.OSS.Common;
using System;
using System.Net;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

/// <summary>
/// Instances carry no state of their own; everything shared lives in the static client, so Main can
/// create a fresh instance for each call.
/// </summary>
public class UploadAliyunBuilder
{
    /// <summary>
    /// The id, the secret and the endpoint below are handed to the OssClient constructor the first
    /// time any upload method runs; as compile-time constants they change only with a rebuild.
    /// </summary>
    public const string accessKeyId = "YOUR_ACCESS_KEY_ID";

    public const string accessKeySecret = "YOUR_ACCESS_KEY_SECRET";

    public const string endpoint = "oss-cn-shenzhen.aliyuncs.com";

    /// <summary>
    /// Null until the first upload method runs, then reused by every later upload.
    /// </summary>
    private static OssClient client;

    /// <summary>
    /// Returns silently when fewer than four arguments are given. args[3] selects the routine: "1"
    /// uploads every jpg in a folder, "2" uploads renamed preview, diffuse and fbx files under a
    /// per-folder prefix, "0" uploads one file with status tracking, and anything else uploads one
    /// file without touching the status file.
    /// </summary>
    private static void Main(string[] args)

    {
        if (args.Length < 4)
        {
            return;
        }

        string folderPath = args[0];
        string cloudPath = args[1];
        string statusPath = args[2];

        string uploadType = args[3];
        // Only '/' is split on, so a path written with backslashes yields the whole path as
        // "folder". A trailing slash leaves an empty last segment, so the segment before it is
        // used instead. An empty path leaves one empty segment, so it would index -1 and throw.
        string[] folders = folderPath.Split('/');
        // For "F:/file/model" this gives "model"; for "F:/file/model/" the last segment is empty,
        // so the fallback below picks "model".
        string folder = folders[folders.Length-1];
        if (string.IsNullOrEmpty(folder))
        {
            folder = folders[folders.Length - 2];
        }

        if (uploadType == "1")
        {
            new UploadAliyunBuilder().UploadMultipart(folderPath, cloudPath, "melberel", statusPath);
        }
        else if (uploadType == "2")
        {
            // The folder name becomes fileName, so every object lands under cloudPath + folder +
            // "/" and is named after the folder.
            new UploadAliyunBuilder().UploadMultipart(folderPath, cloudPath, "4d-tjw", statusPath, folder);
        }
        else if (uploadType == "0")
        {
            new UploadAliyunBuilder().UploadSingle(folderPath, cloudPath, "melberel", statusPath);
        }
        else
        {
            new UploadAliyunBuilder().UploadSingle(folderPath, cloudPath, "4d-tjw", statusPath, false);
        }
       
    }

    /// <summary>
    /// Shape of the JSON status file; Json.NET matches the public fields by name and can build it
    /// through the parameterless constructor. The upload methods change only state and msg, keeping
    /// name and taskType as read.
    /// </summary>
    private class Status
    {
        public string name;
        public string taskType;
        public string state;
        public string msg;
        /// <summary>
        /// The second parameter is state and the third is taskType, the reverse of the field
        /// declaration order.
        /// </summary>
        public Status(string n, string s, string t,string m)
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
    /// 上传文件夹
    /// </summary>
    /// <param name="folderPath">文件夹目录</param>
    public bool UploadMultipart(string folderPath, string cloudpath, string uploadBucket, string statusPath)
    {
        //folderPath:"F:/file";
        //cloudpath:云存储目录,"xxx/xxx/"加/结尾
        //uploadBucket:上传「空间」
        //写入合成状态文件
        Status status = JsonConvert.DeserializeObject<Status>(File.ReadAllText(statusPath));
        // The status file must already exist and hold a JSON object. It is read once, and this
        // same object is reserialized at every later step.
        status.state = "uploading";
        string jsonstring = JsonConvert.SerializeObject(status);
        File.WriteAllText(statusPath, jsonstring);
        if (client == null)
        {
            client = new OssClient(endpoint, accessKeyId, accessKeySecret);
        }

        DirectoryInfo directory = new DirectoryInfo(folderPath);
        FileInfo[] files = null;
        if (directory.Exists)
        {
            files = directory.GetFiles();
        }
        // A missing folder and an empty folder are treated alike: msg "uploadfail -1" and state
        // "error". GetFiles does not recurse, so subfolders are ignored.
        if (files == null || files.Length < 1)
        {
            Console.WriteLine("目录有误uploadfail -1");
            status.msg = "uploadfail -1";
            status.state = "error";
            jsonstring = JsonConvert.SerializeObject(status);
            File.WriteAllText(statusPath, jsonstring);
            return false;
        }
        try
        {
            for (int i = 0; i < files.Length; i++)
            {
                // EndsWith is case-sensitive and tests the whole path, so "a.JPG" and "a.jpeg" are
                // skipped.
                if (files[i].FullName.EndsWith("jpg"))
                {
                    string realCloudPath = cloudpath;
                    // Contains looks at the full path, so "start" in a parent directory name also
                    // matches. Matching files go to a sibling prefix: "a/1k/b/" becomes
                    // "a/startJPG/b/", and a prefix with neither "/1k/" nor "/2k/" stays
                    // unchanged.
                    if (files[i].FullName.Contains("start"))
                    {
                        realCloudPath = cloudpath.Replace("/1k/",  "/startJPG/").Replace("/2k/", "/startJPG/");
                    }
                    PutObjectResult result;
                    using (var fs = File.OpenRead(files[i].FullName))
                    {
                        // The key is the prefix plus the bare file name: prefix "x/1k/" and file
                        // "p.jpg" give "x/1k/p.jpg".
                        var putObjectRequest = new PutObjectRequest(uploadBucket, realCloudPath+files[i].Name, fs);
                        result = client.PutObject(putObjectRequest);
                    }
                    // Only 200, 201 or 202 count as success; any other status stops the loop at
                    // once with "uploadfail -2", and files sent before it stay uploaded.
                    if (result.HttpStatusCode == HttpStatusCode.Created || result.HttpStatusCode == HttpStatusCode.OK || result.HttpStatusCode == HttpStatusCode.Accepted)
                    {
                        Console.WriteLine("阿里云上传:" + files[i].Name + "成功");
                        continue;
                    }
                    else
                    {
                        status.msg = "uploadfail -2";
                        status.state = "error";
                        jsonstring = JsonConvert.SerializeObject(status);
                        File.WriteAllText(statusPath, jsonstring);
                        Console.WriteLine("阿里云上传:失败uploadfail -2");
                        return false;
                    }
                }

            }
        }
        catch (Exception e)
        {
            // Exceptions from File.OpenRead or PutObject both land here. Earlier uploads are not
            // rolled back.
            status.msg = "uploadfail -3";
            status.state = "error";
            jsonstring = JsonConvert.SerializeObject(status);
            File.WriteAllText(statusPath, jsonstring);
            Console.WriteLine("阿里云上传:失败" + e.ToString());
            return false;
        }
        // Also reached when the folder has files but none end in jpg, so nothing uploaded still
        // reports "done".
        status.state = "done";
        jsonstring = JsonConvert.SerializeObject(status);
        File.WriteAllText(statusPath, jsonstring);
        Console.WriteLine("全部上传成功");
        return true;
    }


    /// <summary>
    /// Uploads a model folder under cloudpath + fileName + "/", naming objects after fileName
    /// instead of their own names. A file whose name contains "_preview" becomes fileName +
    /// "_preview" + extension; a jpg whose name contains "_Diffuse", and any file whose extension
    /// contains "fbx", becomes fileName + extension. Other files are skipped. Status handling
    /// matches the folder overload above.
    /// </summary>
    public bool UploadMultipart(string folderPath, string cloudpath, string uploadBucket, string statusPath,string fileName)
    {
        //folderPath:"F:/file";
        //cloudpath:云存储目录,"xxx/xxx/"加/结尾
        //uploadBucket:上传「空间」
        //写入合成状态文件
        Status status = JsonConvert.DeserializeObject<Status>(File.ReadAllText(statusPath));
        status.state = "uploading";
        string jsonstring = JsonConvert.SerializeObject(status);
        File.WriteAllText(statusPath, jsonstring);
        if (client == null)
        {
            client = new OssClient(endpoint, accessKeyId, accessKeySecret);
        }

        DirectoryInfo directory = new DirectoryInfo(folderPath);
        FileInfo[] files = null;
        if (directory.Exists)
        {
            files = directory.GetFiles();
        }
        if (files == null || files.Length < 1)
        {
            Console.WriteLine("目录有误uploadfail -1");
            status.msg = "uploadfail -1";
            status.state = "error";
            jsonstring = JsonConvert.SerializeObject(status);
            File.WriteAllText(statusPath, jsonstring);
            return false;
        }
        try
        {
            for (int i = 0; i < files.Length; i++)
            {
                PutObjectResult result;
                // fileType is the extension with its dot, cut from the last '.' in the full path:
                // "F:/m/a_Diffuse.jpg" gives ".jpg". With no dot anywhere in the path, LastIndexOf
                // returns -1, Substring throws, and the catch records "uploadfail -3".
                string fileType = files[i].FullName.Substring(files[i].FullName.LastIndexOf("."), files[i].FullName.Length - files[i].FullName.LastIndexOf("."));
            
               // Tested first, so a preview file is never also uploaded as the diffuse texture,
               // even if its name contains "_Diffuse".
               if (files[i].Name.Contains("_preview"))
               {
                   using (var fs = File.OpenRead(files[i].FullName))
                   {
                       var putObjectRequest = new PutObjectRequest(uploadBucket, cloudpath + fileName + "/" + fileName + "_preview" + fileType, fs);
                       result = client.PutObject(putObjectRequest);
                   }
                   if (result.HttpStatusCode == HttpStatusCode.Created || result.HttpStatusCode == HttpStatusCode.OK || result.HttpStatusCode == HttpStatusCode.Accepted)
                   {
                       Console.WriteLine("阿里云上传:" + files[i].Name + "成功");
                       continue;
                   }
                   else
                   {
                       status.msg = "uploadfail -2";
                       status.state = "error";
                       jsonstring = JsonConvert.SerializeObject(status);
                       File.WriteAllText(statusPath, jsonstring);
                       Console.WriteLine("阿里云上传:失败uploadfail -2");
                       return false;
                   }

               }
                else if ((fileType.Contains("jpg")&& files[i].Name.Contains("_Diffuse")) || (fileType.Contains("fbx")))
                {
                    using (var fs = File.OpenRead(files[i].FullName))
                    {
                        // Every file in this branch with the same extension targets one key; for
                        // example a.fbx and b.fbx are both sent as fileName + ".fbx".
                        var putObjectRequest = new PutObjectRequest(uploadBucket, cloudpath + fileName + "/" + fileName + fileType, fs);
                        result = client.PutObject(putObjectRequest);
                    }
                    if (result.HttpStatusCode == HttpStatusCode.Created || result.HttpStatusCode == HttpStatusCode.OK || result.HttpStatusCode == HttpStatusCode.Accepted)
                    {
                        Console.WriteLine("阿里云上传:" + files[i].Name + "成功");
                    
                    }
                    else
                    {
                        status.msg = "uploadfail -2";
                        status.state = "error";
                        jsonstring = JsonConvert.SerializeObject(status);
                        File.WriteAllText(statusPath, jsonstring);
                        Console.WriteLine("阿里云上传:失败uploadfail -2");
                        return false;
                    }
                }


            }
        }
        catch (Exception e)
        {
            status.msg = "uploadfail -3";
            status.state = "error";
            jsonstring = JsonConvert.SerializeObject(status);
            File.WriteAllText(statusPath, jsonstring);
            Console.WriteLine("阿里云上传:失败" + e.ToString());
            return false;
        }
        // Reached after every file was either uploaded or skipped.
        status.state = "done";
        jsonstring = JsonConvert.SerializeObject(status);
        File.WriteAllText(statusPath, jsonstring);
        Console.WriteLine("全部上传成功");
        return true;
    }

    /// <summary>
    /// Uploads one file to exactly the key cloudpath, not a prefix. With changeStatus false the
    /// status file is neither read nor written. The method waits up to about ten seconds for the
    /// file to appear, then tries the upload up to three times.
    /// </summary>
    public bool UploadSingle(string filePath, string cloudpath, string uploadBucket, string statusPath,bool changeStatus = true)
    {
        //filePath:文件路径:"F:/file/xxx.zip"
        Status status = null;
        string jsonstring = string.Empty;
        // status stays null when changeStatus is false; every later use of it sits behind the same
        // flag.
        if (changeStatus)
        {
            //写入合成状态文件
            status = JsonConvert.DeserializeObject<Status>(File.ReadAllText(statusPath));
            status.state = "uploading";
            jsonstring = JsonConvert.SerializeObject(status);
            File.WriteAllText(statusPath, jsonstring);
        }


        if (client == null)
        {
            client = new OssClient(endpoint, accessKeyId, accessKeySecret);
        }

        bool hasFile = false;
        if (!File.Exists(filePath))
        {
            // 100 polls of 100 ms each, so a file that appears within roughly 10 seconds is still
            // uploaded; after that the call fails with "uploadfail -1".
            for (int i = 0;i<100;i++)
            {
                System.Threading.Thread.Sleep(100);
                if (File.Exists(filePath))
                {
                    hasFile = true;
                    break;
                }
            }
        }
        else {
            hasFile = true;
        }
       

        if (!hasFile)
        {
            Console.WriteLine("目录有误uploadfail -1");
            if (changeStatus)
            {
                status.msg = "uploadfail -1";
                status.state = "error";
                jsonstring = JsonConvert.SerializeObject(status);
                File.WriteAllText(statusPath, jsonstring);
            }
            return false;
        }

        // A short pause after the file appears before it is opened. It is opened for reading only,
        // which can still fail if another process holds the file for writing, and that failure is
        // counted as a retry.
        System.Threading.Thread.Sleep(200);
        bool uploadSuccess = false;
        int tryTimes = 0;
        // At most three attempts. A non-success status or any exception from opening or uploading
        // logs "-2", waits 200 ms and loops; two exceptions followed by a 200 response end with
        // uploadSuccess true on the third try.
        while (tryTimes < 3 && (!uploadSuccess))
        {
            tryTimes += 1;
            try
            {
                PutObjectResult result;
                // The file is reopened on each attempt, so every try reads it from the start.
                using (var fs = File.OpenRead(filePath))
                {
                    var putObjectRequest = new PutObjectRequest(uploadBucket, cloudpath, fs);
                    result = client.PutObject(putObjectRequest);
                }
                if (result.HttpStatusCode == HttpStatusCode.Created || result.HttpStatusCode == HttpStatusCode.OK || result.HttpStatusCode == HttpStatusCode.Accepted)
                {
                    Console.WriteLine("阿里云上传: 成功");
                    uploadSuccess = true;
                }
                else
                {
                    Console.WriteLine("阿里云上传:失败uploadfail -2");
                    System.Threading.Thread.Sleep(200);
                    uploadSuccess = false;
                    
                }
            }
            catch (Exception)
            {
                Console.WriteLine("阿里云上传:失败uploadfail -2");
                System.Threading.Thread.Sleep(200);
                uploadSuccess = false;
                
            }
           
        }
        // Only after all three attempts fail is "uploadfail -3" recorded; a single failed attempt
        // just logs "-2".
        if (!uploadSuccess)
        {
            if (changeStatus)
            {
                status.msg = "uploadfail -3";
                status.state = "error";
                jsonstring = JsonConvert.SerializeObject(status);
                File.WriteAllText(statusPath, jsonstring);
            }

            Console.WriteLine("阿里云上传:失败uploadfail -3");
            return false;
        }

        // Written only on success and only when changeStatus is true; name and taskType keep the
        // values read at the start.
        if (changeStatus)
        {
            status.state = "done";
            jsonstring = JsonConvert.SerializeObject(status);
            File.WriteAllText(statusPath, jsonstring);
        }
        Console.WriteLine("全部上传成功");
        return true;
    }
}
