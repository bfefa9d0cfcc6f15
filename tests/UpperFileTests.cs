/*
 * Drives IMRController's connector actions directly with hand-built HTTP contexts: GET requests
 * carry a command and its arguments in the query string, and the upload goes through the POST
 * action as a form. Each test works in a folder of its own under the configured sky drive's Files
 * directory. The constructor sets the static server path and URL, and Dispose deletes the folder.
 * Entries are named by hashes that the open command returns, and the tests check the disk after
 * each change, as well as refusals for paths outside the folder, locked folders and sub-folder
 * limits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Ixvino.IMR.UpperLibrary.Manage;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixvino.IMR.Tests
{
    // The file manager as its routes run it: IMRController's connector actions (IMR/connector GET and POST) on sky/Files/<folder>.
    public class UpperFileTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh folder name.
        /// </summary>
        readonly string folder = "t" + Guid.NewGuid().ToString("N");
        readonly string rootDir;

        public UpperFileTests()
        {
            Manage.Server.spath = AppContext.BaseDirectory;
            Manage.Server.url = "http://localhost:5000/";
            // Reads skyDrivepath from the config.json beside the test binaries and resolves
            // skyDrivepath/Files/folder to a full path, the directory the tests inspect and
            // delete.
            rootDir = Path.GetFullPath(Path.Combine((string)JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "config.json")))["appsettings"]["skyDrivepath"], "Files", folder));
        }

        /// <summary>
        /// The controller sees only this context, so each call gets its query or form through it.
        /// </summary>
        static IMRController Controller(HttpContext ctx) => new IMRController { ControllerContext = new ControllerContext { HttpContext = ctx } };

        /// <summary>GET IMR/connector with the query's name/value pairs: the JSON answer, or the file result.</summary>
        object Raw(string subFolder, params string[] kv)
        {
            var ctx = new DefaultHttpContext();
            // Items alternate between names and values, giving kv.Length / 2 pairs, so cmd, open,
            // init, 1 becomes cmd=open&init=1.
            ctx.Request.QueryString = QueryString.Create(Enumerable.Range(0, kv.Length / 2).Select(i => KeyValuePair.Create(kv[2 * i], kv[2 * i + 1])));
            var result = Controller(ctx).ConnectorG(folder, subFolder);
            // A JSON answer is turned into a JToken so the tests can read it dynamically; any
            // other result, such as a file, is returned as it is.
            return result is JsonResult json ? JToken.FromObject(json.Value) : result;
        }

        dynamic Cmd(params string[] kv) => Raw(null, kv);

        string Hash(string name, string dir = null)
        {
            dynamic open = Cmd("cmd", "open", "target", dir, "init", "1");
            // With no name this returns the hash of the opened folder itself, otherwise the hash
            // of the entry with that name; First throws if there is none.
            return name == null ? (string)open.cwd.hash : ((JArray)open.files).First(f => (string)f["name"] == name)["hash"].ToString();
        }

        /// <summary>
        /// Builds a path under rootDir to check results on disk.
        /// </summary>
        string P(params string[] parts) => Path.Combine(new[] { rootDir }.Concat(parts).ToArray());

        public void Dispose()
        {
            if (Directory.Exists(rootDir)) Directory.Delete(rootDir, true);
        }

        [Fact]
        public void CommandsListAndChangeTheFolder()
        {
            // Each command answers with the entries it added, and their hashes feed the next
            // command.
            dynamic dir = Cmd("cmd", "mkdir", "target", Hash(null), "name", "d");
            dynamic file = Cmd("cmd", "mkfile", "target", (string)dir.added[0].hash, "name", "f.txt");
            Cmd("cmd", "put", "target", (string)file.added[0].hash, "content", "hello");
            Assert.Equal("hello", File.ReadAllText(P("d", "f.txt")));
            Assert.Equal("g.txt", (string)Cmd("cmd", "rename", "target", (string)file.added[0].hash, "name", "g.txt").added[0].name);
            Assert.True(File.Exists(P("d", "g.txt")) && !File.Exists(P("d", "f.txt")));
            // e is made on disk outside the connector and still shows in the tree of d.
            Directory.CreateDirectory(P("d", "e"));
            dynamic open = Cmd("cmd", "open", "init", "1", "tree", "1");
            // The answer names the root Files, not the test's folder name.
            Assert.Equal("Files", (string)open.cwd.name);
            Assert.Contains("d", ((JArray)open.files).Select(f => (string)f["name"]));
            Assert.Equal("e", (string)Cmd("cmd", "tree", "target", Hash("d")).tree[0].name);

            Directory.CreateDirectory(P("dst"));
            // g.txt is looked up by opening d, since it lives there now.
            string d = Hash("d"), g = Hash("g.txt", d);
            // cut 0 copies, leaving g.txt in d as well; cut 1 below moves it to the root.
            Cmd("cmd", "paste", "src", d, "dst", Hash("dst"), "targets[]", g, "cut", "0");
            Assert.True(File.Exists(P("dst", "g.txt")) && File.Exists(P("d", "g.txt")));
            Cmd("cmd", "paste", "src", d, "dst", Hash(null), "targets[]", g, "cut", "1");
            Assert.True(File.Exists(P("g.txt")) && !File.Exists(P("d", "g.txt")));

            // several targets[] arrive joined by commas
            Cmd("cmd", "rm", "targets[]", Hash("g.txt"), "targets[]", Hash("d"));
            Assert.Equal(new[] { "dst" }, Directory.GetFileSystemEntries(rootDir).Select(Path.GetFileName));
        }

        [Fact]
        public void PathsOutsideTheRootAndLockedFoldersAreRefused()
        {
            Cmd("cmd", "open", "init", "1");
            Directory.CreateDirectory(P("Folder1"));
            // A hash is v1_ followed by the Base64 of the root-relative path with its padding
            // removed; this one points one level above the root.
            string outside = "v1_" + Convert.ToBase64String(Encoding.UTF8.GetBytes("/../")).TrimEnd('=');
            Assert.Equal("errAccess", (string)Cmd("cmd", "open", "target", outside).error);
            // The file command on that hash must not yield a file result.
            Assert.IsNotType<PhysicalFileResult>(Raw(null, "cmd", "file", "target", outside));
            // A new name that steps up a level is refused too, and nothing appears beside the
            // folder.
            Assert.Equal("errAccess", (string)Cmd("cmd", "mkdir", "target", Hash(null), "name", "../escape").error);
            Assert.False(Directory.Exists(P("..", "escape")));
            // a folder that leaves Files is refused, and nothing is made for it
            var get = new DefaultHttpContext();
            get.Request.QueryString = new QueryString("?cmd=open&init=1");
            // The UnauthorizedAccessException arrives wrapped in a TargetInvocationException, and
            // the next line checks that no folder was made for the path.
            Assert.IsType<UnauthorizedAccessException>(Assert.Throws<TargetInvocationException>(() => Controller(get).ConnectorG("../" + folder, null)).InnerException);
            Assert.False(Directory.Exists(P("..", "..", folder)));
            // a rooted folder is one under Files too
            Controller(get).ConnectorG("/" + folder, null);
            Assert.False(Directory.Exists("/" + folder));

            // Folder1 is treated as locked: removing it, adding a file to it and renaming it each
            // give errLocked, and the disk still holds only Folder1.
            string locked = Hash("Folder1");
            Assert.Equal("errLocked", (string)Cmd("cmd", "rm", "targets[]", locked).error);
            Assert.Equal("errLocked", (string)Cmd("cmd", "mkfile", "target", locked, "name", "f.txt").error);
            Assert.Equal("errLocked", (string)Cmd("cmd", "rename", "target", locked, "name", "x").error);
            Assert.Equal(new[] { "Folder1" }, Directory.GetFileSystemEntries(rootDir).Select(Path.GetFileName));
        }

        [Fact]
        public void SubFolderLimitsWhatIsShown()
        {
            Cmd("cmd", "open", "init", "1");
            Directory.CreateDirectory(P("hidden"));
            // The sub-folder argument, a JSON array, limits the listing to shown even though
            // hidden exists on disk.
            dynamic open = Raw("[\"shown\"]", "cmd", "open", "init", "1");
            Assert.Equal(new[] { "shown" }, ((JArray)open.files).Select(f => (string)f["name"]));
            // Built like the outside hash but for the hidden folder, which is refused under the
            // limit.
            string hidden = "v1_" + Convert.ToBase64String(Encoding.UTF8.GetBytes("/hidden")).TrimEnd('=');
            Assert.Equal("errAccess", (string)((dynamic)Raw("[\"shown\"]", "cmd", "open", "target", hidden)).error);
        }

        [Fact]
        public void UploadByPostIsServedByGet()
        {
            // The data includes a zero byte and a non-ASCII character, so the round trip checks
            // bytes, not text.
            var data = Encoding.UTF8.GetBytes("bytes\0\xff");
            var post = new DefaultHttpContext();
            post.Request.QueryString = new QueryString("?folder=" + folder);
            // The form holds the command, the target hash and the file under upload[].
            post.Request.Form = new FormCollection(new Dictionary<string, StringValues> { { "cmd", "upload" }, { "target", "v1_Lw" } },
                new FormFileCollection { new FormFile(new MemoryStream(data), 0, data.Length, "upload[]", "b.bin") });
            dynamic added = JObject.FromObject(((JsonResult)Controller(post).ConnectorP(folder, null)).Value);
            // The file command on the added hash returns a PhysicalFileResult whose file holds
            // exactly the uploaded bytes.
            var file = (PhysicalFileResult)Raw(null, "cmd", "file", "target", (string)added.added[0].hash);
            Assert.Equal(data, File.ReadAllBytes(file.FileName));
            // options.url is the server URL set in the constructor plus IMR/Files/, the folder and
            // a slash.
            Assert.Equal("http://localhost:5000/IMR/Files/" + folder + "/", (string)Cmd("cmd", "open", "init", "1").options.url);
        }
    }
}
