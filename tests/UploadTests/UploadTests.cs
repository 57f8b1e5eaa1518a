using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

/// <summary>
/// Runs the built programs as processes against the stand-in OSS server (stubs/OssServer), then
/// reads what the server stored under its root and what the programs wrote to the status file.
/// </summary>
public class UploadTests : IDisposable
{
    /// <summary>
    /// xUnit builds a fresh instance for each test, so each test gets its own folder, port and
    /// server.
    /// </summary>
    readonly string work = Directory.CreateTempSubdirectory("upload-tests").FullName;
    /// <summary>
    /// Binding to port 0 lets the operating system choose a free port; FreePort reads that port and
    /// releases it so the server can bind it.
    /// </summary>
    readonly int port = FreePort();
    Process server;
    /// <summary>
    /// These streams stay open for the whole test and are closed in Dispose before the folder is
    /// deleted.
    /// </summary>
    readonly List<FileStream> held = new List<FileStream>();

    string Root => Path.Combine(work, "root");

    public void Dispose()
    {
        held.ForEach(f => f.Dispose());
        // Kill(true) also ends the server's child processes, and WaitForExit lets it finish
        // exiting before its root folder is removed.
        server?.Kill(true);
        server?.WaitForExit();
        Directory.Delete(work, true);
    }

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>The program's dll, built beside this test assembly with the same configuration.</summary>
    static string Program(string name)
    {
        // Maps each program name to its project folder; for example "UploadAliyunBuilder" maps to
        // "src".
        string project = name == "OssServer" ? "stubs/OssServer" : name == "UploadHelper" ? "src/UploadHelper" : "src";
        // Swaps the test project's folder for the program's in this assembly's output path, so
        // ".../tests/UploadTests/bin/Debug/<framework>/" becomes
        // ".../src/bin/Debug/<framework>/UploadAliyunBuilder.dll".
        return Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "UploadTests"), project), name + ".dll");
    }

    static Process Start(string name, IEnumerable<string> args, Action<ProcessStartInfo> setUp = null)
    {
        // Output is redirected so StartServer can read the server's ready line and Run can drain
        // the program's output.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        info.ArgumentList.Add(Program(name));
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        // setUp runs after the arguments are added, so it can still change the environment before
        // the process starts.
        setUp?.Invoke(info);
        return Process.Start(info);
    }

    void StartServer(params string[] buckets)
    {
        // Only buckets with a folder here get 200 from the server; a PUT to any other bucket gets
        // 404.
        Directory.CreateDirectory(Root);
        foreach (var bucket in buckets)
            Directory.CreateDirectory(Path.Combine(Root, bucket));
        server = Start("OssServer", new[] { port.ToString(), Root });
        // The server prints this first line only after listener.Start, so later requests find it
        // listening.
        server.StandardOutput.ReadLine();
    }

    /// <summary>Runs a program to its end through the server's port; null arguments are left out.</summary>
    void Run(string program, params string[] args)
    {
        var process = Start(program, args.Where(a => a != null), info =>
        {
            // Both spellings are set and both NO_PROXY spellings are removed, so settings
            // inherited from the environment can't send requests around the proxy.
            info.Environment["HTTP_PROXY"] = info.Environment["http_proxy"] = "http://127.0.0.1:" + port;
            info.Environment.Remove("NO_PROXY");
            info.Environment.Remove("no_proxy");
        });
        // Reading the output to its end before WaitForExit keeps a full pipe from blocking the
        // child.
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
    }

    /// <summary>Writes each file with its own name as its content and returns the first one's path.</summary>
    string Write(params string[] files)
    {
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(work, file)));
            // Each file's content is its own name, so Stored shows which input ended up at which
            // key; for example, in/F/c.fbx stored as p/F/F.fbx holds "c.fbx".
            File.WriteAllText(Path.Combine(work, file), Path.GetFileName(file));
        }
        return Path.Combine(work, files[0]);
    }

    /// <summary>Holds every input file open for reading, as another reader may while a program runs.</summary>
    void HoldInputs() =>
        held.AddRange(Directory.GetFiles(Path.Combine(work, "in"), "*", SearchOption.AllDirectories).Select(File.OpenRead));

    /// <summary>
    /// The comparison is exact string equality, so key order and the lack of whitespace must match
    /// what the programs write; StatusJson("") is the untouched seed.
    /// </summary>
    static string StatusJson(string state, string msg = "") =>
        "{\"name\":\"n1\",\"taskType\":\"t1\",\"state\":\"" + state + "\",\"msg\":\"" + msg + "\"}";

    string StatusFile()
    {
        string path = Path.Combine(work, "status.json");
        // The file is seeded with an empty state so a test can tell whether a program rewrote it.
        File.WriteAllText(path, StatusJson(""));
        return path;
    }

    /// <summary>Every object the server stored, as "bucket:key" to content.</summary>
    Dictionary<string, string> Stored()
    {
        var stored = new Dictionary<string, string>();
        foreach (var file in Directory.GetFiles(Root, "*", SearchOption.AllDirectories))
        {
            // The first path segment is the bucket and the rest is the key with its slashes, so
            // "bkt/p/1k/a.jpg" becomes "bkt:p/1k/a.jpg".
            string[] parts = Path.GetRelativePath(Root, file).Split('/', 2);
            stored[parts[0] + ":" + parts[1]] = File.ReadAllText(file);
        }
        return stored;
    }

    [Theory]
    [InlineData("UploadHelper", "bkt", "bkt")]
    [InlineData("UploadAliyunBuilder", null, "melberel")]
    public void Mode0UploadsOneFileToTheKeyCloudpath(string program, string bucketArg, string bucket)
    {
        // A null bucketArg is dropped by Run, so UploadAliyunBuilder gets four arguments and
        // chooses the bucket itself; the expected bucket is melberel here and 4d-tjw in mode 7.
        StartServer("bkt", "melberel", "4d-tjw");
        string status = StatusFile();
        string file = Write("in/a.zip");
        // Holding the inputs open checks that each program can read a file that another handle
        // already has open.
        HoldInputs();
        Run(program, file, "models/a.zip", status, "0", bucketArg);
        Assert.Equal(new Dictionary<string, string> { [bucket + ":models/a.zip"] = "a.zip" }, Stored());
        Assert.Equal(StatusJson("done"), File.ReadAllText(status));
    }

    [Theory]
    [InlineData("UploadHelper", "bkt", "bkt")]
    [InlineData("UploadAliyunBuilder", null, "4d-tjw")]
    public void OtherModeUploadsOneFileWithoutTouchingTheStatusFile(string program, string bucketArg, string bucket)
    {
        StartServer("bkt", "melberel", "4d-tjw");
        // This file is never created, and the test checks that the program doesn't create it
        // either.
        string status = Path.Combine(work, "no-status.json");
        Run(program, Write("in/a.zip"), "models/a.zip", status, "7", bucketArg);
        Assert.Equal(new Dictionary<string, string> { [bucket + ":models/a.zip"] = "a.zip" }, Stored());
        Assert.False(File.Exists(status));
    }

    [Theory]
    [InlineData("UploadHelper", "bkt", "bkt")]
    [InlineData("UploadAliyunBuilder", null, "melberel")]
    public void Mode1UploadsTheFolderJpgsAndMovesStartOnesToStartJpg(string program, string bucketArg, string bucket)
    {
        StartServer("bkt", "melberel", "4d-tjw");
        string status = StatusFile();
        Write("in/m/a.jpg", "in/m/b_start.jpg", "in/m/c.png");
        HoldInputs();
        // The folder should give a.jpg under the trailing-slash prefix and b_start.jpg under
        // p/startJPG/, while c.png is not uploaded.
        Run(program, Path.Combine(work, "in/m"), "p/1k/", status, "1", bucketArg);
        Assert.Equal(new Dictionary<string, string>
        {
            [bucket + ":p/1k/a.jpg"] = "a.jpg",
            [bucket + ":p/startJPG/b_start.jpg"] = "b_start.jpg",
        }, Stored());
        Assert.Equal(StatusJson("done"), File.ReadAllText(status));
    }

    [Fact]
    public void UploadHelperMode2RenamesModelFilesAfterTheFolder()
    {
        StartServer("bkt");
        string status = StatusFile();
        Write("in/F/a_preview.png", "in/F/b.jpg", "in/F/c.fbx", "in/F/d.obj", "in/F/e.mtl", "in/F/f.txt");
        HoldInputs();
        // Keys take the folder name F even though the path ends in a slash, and f.txt is not
        // uploaded.
        Run("UploadHelper", Path.Combine(work, "in/F/"), "p/", status, "2", "bkt");
        Assert.Equal(new Dictionary<string, string>
        {
            ["bkt:p/F/F_preview.png"] = "a_preview.png",
            ["bkt:p/F/F.jpg"] = "b.jpg",
            ["bkt:p/F/F.fbx"] = "c.fbx",
            ["bkt:p/F/F.obj"] = "d.obj",
            ["bkt:p/F/F.mtl"] = "e.mtl",
        }, Stored());
        Assert.Equal(StatusJson("done"), File.ReadAllText(status));
    }

    [Fact]
    public void UploadAliyunBuilderType2TakesPreviewDiffuseAndFbx()
    {
        StartServer("melberel", "4d-tjw");
        string status = StatusFile();
        Write("in/G/a_preview.jpg", "in/G/b_Diffuse.jpg", "in/G/c.jpg", "in/G/d.fbx", "in/G/e.obj");
        HoldInputs();
        // Only the preview, the Diffuse jpg and the fbx should be uploaded; c.jpg and e.obj are
        // left out.
        Run("UploadAliyunBuilder", Path.Combine(work, "in/G"), "p/", status, "2");
        Assert.Equal(new Dictionary<string, string>
        {
            ["4d-tjw:p/G/G_preview.jpg"] = "a_preview.jpg",
            ["4d-tjw:p/G/G.jpg"] = "b_Diffuse.jpg",
            ["4d-tjw:p/G/G.fbx"] = "d.fbx",
        }, Stored());
        Assert.Equal(StatusJson("done"), File.ReadAllText(status));
    }

    [Theory]
    [InlineData("UploadHelper", "in/missing", "1", "bkt")]
    [InlineData("UploadAliyunBuilder", "in/empty", "2", null)]
    [InlineData("UploadAliyunBuilder", "in/missing.zip", "0", null)]
    public void MissingOrEmptyInputGivesUploadfail1(string program, string path, string mode, string bucketArg)
    {
        StartServer("bkt", "melberel", "4d-tjw");
        // in/empty exists for the second case; the other two paths are never written.
        Directory.CreateDirectory(Path.Combine(work, "in/empty"));
        string status = StatusFile();
        Run(program, Path.Combine(work, path), "p/", status, mode, bucketArg);
        Assert.Empty(Stored());
        Assert.Equal(StatusJson("error", "uploadfail -1"), File.ReadAllText(status));
    }

    [Theory]
    [InlineData("UploadHelper", "1", "bkt", "uploadfail -2")]
    [InlineData("UploadHelper", "2", "bkt", "uploadfail -2")]
    [InlineData("UploadAliyunBuilder", "1", null, "uploadfail -2")]
    [InlineData("UploadAliyunBuilder", "0", null, "uploadfail -3")]
    public void BucketTheServerLacksGivesUploadfail2AndSingleFileGivesUp(string program, string mode, string bucketArg, string msg)
    {
        // With no bucket folders every PUT gets 404, which gives -2 for folder modes and -3 for
        // UploadAliyunBuilder's single file.
        StartServer();
        string status = StatusFile();
        string file = Write("in/m/a.jpg");
        Run(program, mode == "0" ? file : Path.GetDirectoryName(file), "p/", status, mode, bucketArg);
        Assert.Empty(Stored());
        Assert.Equal(StatusJson("error", msg), File.ReadAllText(status));
    }

    [Theory]
    [InlineData("UploadHelper", "0", "bkt")]
    [InlineData("UploadHelper", "1", "bkt")]
    [InlineData("UploadAliyunBuilder", "2", null)]
    public void ServerDownGivesUploadfail3(string program, string mode, string bucketArg)
    {
        // Root is never created here, so Stored would throw; only the status file is checked.
        string status = StatusFile();
        string file = Write("in/m/a_Diffuse.jpg");
        Run(program, mode == "0" ? file : Path.GetDirectoryName(file), "p/", status, mode, bucketArg);
        Assert.Equal(StatusJson("error", "uploadfail -3"), File.ReadAllText(status));
    }

    [Theory]
    [InlineData("UploadHelper", "0")]
    [InlineData("UploadAliyunBuilder", null)]
    public void FewerArgumentsLeaveTheStatusFileAsItWas(string program, string mode)
    {
        StartServer("bkt", "melberel", "4d-tjw");
        string status = StatusFile();
        // A null mode leaves UploadAliyunBuilder three arguments, and UploadHelper gets four with
        // no bucket.
        Run(program, Write("in/a.zip"), "models/a.zip", status, mode);
        Assert.Empty(Stored());
        Assert.Equal(StatusJson(""), File.ReadAllText(status));
    }
}
