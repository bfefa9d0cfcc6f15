using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Ixvino.IMR.Helper;
using Ixvino.IMR.UpperLibrary.Manage;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixvino.IMR.Tests
{
    // Ixvino.IMR.UpperFile driven as IMRController.ConnectorGet/ConnectorPost drive it (same reflection calls and arguments).
    public class UpperFileTests : IDisposable
    {
        readonly string folder = "t" + Guid.NewGuid().ToString("N");
        string rootDir;

        object Connector(string subFolder = null, bool readOnly = false)
        {
            string cfg = Path.Combine(AppContext.BaseDirectory, "config.json");
            if (!File.Exists(cfg)) File.WriteAllText(cfg, "{\"appsettings\":{\"skyDrivepath\":\"sky\"}}");
            dynamic DLLConfigs = JsonHelper.ReadJsonToModel<object>(cfg);
            string skyDrivepath = DLLConfigs.appsettings.skyDrivepath;
            Directory.CreateDirectory(Path.Combine(skyDrivepath, "Files", folder));
            Assembly assembly = AssemblyFactory.GetAssembly("Ixvino.IMR.UpperFile.dll", AppContext.BaseDirectory, false);
            object driver = assembly.CreateInstance("Ixvino.IMR.UpperFile.FileSystemDriver");
            object o1 = assembly.CreateInstance("Ixvino.IMR.UpperFile.DeserlizeList");
            object list = subFolder == null ? null : o1.GetType().GetMethod("detoList").Invoke(o1, new object[2] { subFolder, Path.Combine(skyDrivepath, "Files", folder) });
            driver.GetType().GetProperty("list1").SetValue(driver, list, null);
            Type startUpClazz = assembly.GetType("Ixvino.IMR.UpperFile.Startup");
            rootDir = startUpClazz.GetMethod("MapPath").Invoke(Activator.CreateInstance(startUpClazz), new string[2] { "~/Files/" + folder, null }).ToString();
            object root = assembly.CreateInstance("Ixvino.IMR.UpperFile.Root");
            root.GetType().GetMethod("setroot").Invoke(root, new object[2] { new DirectoryInfo(rootDir), "http://localhost:5000/IMR/Files/" + folder });
            root.GetType().GetProperty("IsReadOnly").SetValue(root, readOnly, null);
            root.GetType().GetProperty("Alias").SetValue(root, "Files", null);
            root.GetType().GetProperty("MaxUploadSizeInKb").SetValue(root, 1d, null);
            root.GetType().GetProperty("LockedFolders").SetValue(root, new List<string>(new string[] { "Folder1" }), null);
            driver.GetType().GetMethod("AddRoot").Invoke(driver, new object[1] { root });
            object connector = assembly.CreateInstance("Ixvino.IMR.UpperFile.Connector");
            connector.GetType().GetMethod("setDriver").Invoke(connector, new object[1] { driver });
            return connector;
        }

        static object Raw(object connector, params string[] kv)
        {
            var parm = new Dictionary<string, string>();
            for (int i = 0; i < kv.Length; i += 2) parm.Add(kv[i], kv[i + 1]);
            return connector.GetType().GetMethod("Process").Invoke(connector, new object[1] { parm });
        }

        // the answer as JsonResult sends it
        static dynamic Cmd(object connector, params string[] kv) => JObject.FromObject(Raw(connector, kv));

        static dynamic Upload(object connector, string target, string name, byte[] data)
        {
            var streams = new List<Stream> { new MemoryStream(data) };
            return JObject.FromObject(connector.GetType().GetMethod("ProcessUpload").Invoke(connector, new object[3] { target, streams, new List<string> { name } }));
        }

        static string Hash(object connector, string name, string dir = null)
        {
            dynamic open = Cmd(connector, "cmd", "open", "target", dir, "init", "1");
            return name == null ? (string)open.cwd.hash : ((JArray)open.files).First(f => (string)f["name"] == name)["hash"].ToString();
        }

        string P(params string[] parts) => Path.Combine(new[] { rootDir }.Concat(parts).ToArray());

        public void Dispose()
        {
            if (rootDir != null && Directory.Exists(rootDir)) Directory.Delete(rootDir, true);
        }

        [Fact]
        public void OpenListsTheRootWithItsTree()
        {
            var c = Connector();
            File.WriteAllText(P("a.txt"), "x");
            Directory.CreateDirectory(P("d", "e"));
            dynamic open = Cmd(c, "cmd", "open", "target", null, "init", "1", "tree", "1");
            Assert.Equal("Files", (string)open.cwd.name);
            Assert.Equal("2.1", (string)open.api);
            var names = ((JArray)open.files).Select(f => (string)f["name"]).ToList();
            Assert.Contains("a.txt", names);
            Assert.Contains("d", names);
            dynamic tree = Cmd(c, "cmd", "tree", "target", Hash(c, "d"));
            Assert.Equal("e", (string)tree.tree[0].name);
        }

        [Fact]
        public void MkdirMkfileAndPutWriteInTheFolder()
        {
            var c = Connector();
            dynamic dir = Cmd(c, "cmd", "mkdir", "target", Hash(c, null), "name", "d");
            Assert.True(Directory.Exists(P("d")));
            dynamic file = Cmd(c, "cmd", "mkfile", "target", (string)dir.added[0].hash, "name", "f.txt");
            Assert.True(File.Exists(P("d", "f.txt")));
            Cmd(c, "cmd", "put", "target", (string)file.added[0].hash, "content", "hello");
            Assert.Equal("hello", File.ReadAllText(P("d", "f.txt")));
        }

        [Fact]
        public void RenameMovesTheFile()
        {
            var c = Connector();
            File.WriteAllText(P("a.txt"), "x");
            dynamic answer = Cmd(c, "cmd", "rename", "target", Hash(c, "a.txt"), "name", "b.txt");
            Assert.Equal("b.txt", (string)answer.added[0].name);
            Assert.True(File.Exists(P("b.txt")) && !File.Exists(P("a.txt")));
        }

        [Fact]
        public void RmDeletesEveryTarget()
        {
            var c = Connector();
            File.WriteAllText(P("a.txt"), "x");
            Directory.CreateDirectory(P("d", "e"));
            // several targets[] arrive joined by commas, as StringValues gives them
            Cmd(c, "cmd", "rm", "targets[]", Hash(c, "a.txt") + "," + Hash(c, "d"));
            Assert.Empty(Directory.GetFileSystemEntries(rootDir));
        }

        [Fact]
        public void PasteCopiesOrCuts()
        {
            var c = Connector();
            Directory.CreateDirectory(P("src", "sub"));
            File.WriteAllText(P("src", "sub", "a.txt"), "x");
            Directory.CreateDirectory(P("dst"));
            string src = Hash(c, "src"), dst = Hash(c, "dst"), sub = Hash(c, "sub", src);
            Cmd(c, "cmd", "paste", "src", src, "dst", dst, "targets[]", sub, "cut", "0");
            Assert.Equal("x", File.ReadAllText(P("dst", "sub", "a.txt")));
            Assert.True(File.Exists(P("src", "sub", "a.txt")));
            Cmd(c, "cmd", "paste", "src", src, "dst", Hash(c, null), "targets[]", sub, "cut", "1");
            Assert.True(File.Exists(P("sub", "a.txt")) && !Directory.Exists(P("src", "sub")));
        }

        [Fact]
        public void UploadedFileComesBackByFile()
        {
            var c = Connector();
            byte[] data = { 0, 1, 2, 255 };
            dynamic up = Upload(c, Hash(c, null), "b.bin", data);
            dynamic obj = Raw(c, "cmd", "file", "target", (string)up.added[0].hash, "download", "1");
            Assert.True(obj.success);
            Assert.Equal("b.bin", obj.FileName);
            Assert.Equal(data, File.ReadAllBytes(obj.FileFullName));
            Assert.Equal("errUploadFileSize", (string)Upload(c, Hash(c, null), "big.bin", new byte[2048]).error);
        }

        [Fact]
        public void PathsOutsideTheRootAreRefused()
        {
            var c = Connector();
            string outside = "v1_" + Convert.ToBase64String(Encoding.UTF8.GetBytes("/../")).TrimEnd('=');
            Assert.Equal("errAccess", (string)Cmd(c, "cmd", "open", "target", outside).error);
            Assert.False((bool)((dynamic)Raw(c, "cmd", "file", "target", outside)).success);
            Assert.Equal("errAccess", (string)Cmd(c, "cmd", "mkdir", "target", Hash(c, null), "name", "../escape").error);
            Assert.False(Directory.Exists(P("..", "escape")));

            // a folder that leaves Files is refused through the controller
            Manage.Server.spath = AppContext.BaseDirectory;
            var get = new DefaultHttpContext();
            get.Request.QueryString = new QueryString("?cmd=open&init=1");
            var e = Assert.Throws<TargetInvocationException>(() => new IMRController { ControllerContext = new ControllerContext { HttpContext = get } }.ConnectorG("../..", null));
            Assert.IsType<UnauthorizedAccessException>(e.InnerException);
        }

        [Fact]
        public void ReadOnlyRootAndLockedFoldersRefuseChanges()
        {
            var c = Connector();
            Directory.CreateDirectory(P("Folder1"));
            File.WriteAllText(P("a.txt"), "x");
            string root = Hash(c, null), locked = Hash(c, "Folder1");
            Assert.Equal("errLocked", (string)Cmd(c, "cmd", "rm", "targets[]", locked).error);
            Assert.Equal("errLocked", (string)Cmd(c, "cmd", "mkfile", "target", locked, "name", "f.txt").error);
            Assert.Equal("errLocked", (string)Cmd(c, "cmd", "rename", "target", locked, "name", "x").error);
            var ro = Connector(readOnly: true);
            Assert.Equal("errPerm", (string)Cmd(ro, "cmd", "mkdir", "target", root, "name", "d").error);
            Assert.Equal("errPerm", (string)Cmd(ro, "cmd", "rm", "targets[]", Hash(ro, "a.txt")).error);
            Assert.Equal("errPerm", (string)Upload(ro, root, "b.bin", new byte[1]).error);
            Assert.Equal(new[] { "Folder1", "a.txt" }, Directory.GetFileSystemEntries(rootDir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void SubFolderLimitsWhatIsShown()
        {
            Connector();
            Directory.CreateDirectory(P("hidden"));
            var c = Connector("[\"shown\"]");
            dynamic open = Cmd(c, "cmd", "open", "target", null, "init", "1");
            Assert.Equal(new[] { "shown" }, ((JArray)open.files).Select(f => (string)f["name"]));
            string hidden = "v1_" + Convert.ToBase64String(Encoding.UTF8.GetBytes("/hidden")).TrimEnd('=');
            Assert.Equal("errAccess", (string)Cmd(c, "cmd", "open", "target", hidden).error);
        }

        [Fact]
        public void ControllerUploadsByPostAndServesTheFileByGet()
        {
            Connector();
            Manage.Server.spath = AppContext.BaseDirectory;
            Manage.Server.url = "http://localhost:5000/";
            IMRController Controller(HttpContext ctx) => new IMRController { ControllerContext = new ControllerContext { HttpContext = ctx } };
            var data = Encoding.UTF8.GetBytes("bytes\0\xff");
            var post = new DefaultHttpContext();
            post.Request.Form = new FormCollection(new Dictionary<string, StringValues> { { "cmd", "upload" }, { "target", "v1_Lw" } },
                new FormFileCollection { new FormFile(new MemoryStream(data), 0, data.Length, "upload[]", "b.bin") });
            dynamic added = JObject.FromObject(((JsonResult)Controller(post).ConnectorP(folder, null)).Value);
            var get = new DefaultHttpContext();
            get.Request.QueryString = new QueryString("?cmd=file&target=" + (string)added.added[0].hash);
            var file = (PhysicalFileResult)Controller(get).ConnectorG(folder, null);
            Assert.Equal(data, File.ReadAllBytes(file.FileName));
            get.Request.QueryString = new QueryString("?cmd=open&init=1");
            Assert.Equal("http://localhost:5000/IMR/Files/" + folder + "/", (string)JObject.FromObject(((JsonResult)Controller(get).ConnectorG(folder, null)).Value)["options"]["url"]);
        }
    }
}
