/*
 * Implements file manager commands over one or more local root folders, each addressed by a volume
 * prefix. Every item is named by a hash made of that prefix and the URL-safe Base64 of its
 * root-relative path. Resolve turns a hash back into a full path, and Inside rejects anything
 * outside the root or, when list1 is set, outside its folders. Write commands also check read-only
 * and locked folders, then answer with entry dictionaries built by Entry or with an error-code
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.StaticFiles;

namespace Ixvino.IMR.UpperFile
{
    /// <summary>
    /// 本地文件系统上的文件管理命令，路径都限定在根目录（及 list1 中的子目录）之内
    /// </summary>
    public class FileSystemDriver
    {
        /// <summary>
        /// Roots are kept in registration order, and the first one is the fallback for an initial
        /// open.
        /// </summary>
        private readonly List<Root> roots = new List<Root>();

        /// <summary>
        /// Maps file extensions to MIME types for entries and downloads.
        /// </summary>
        private static readonly FileExtensionContentTypeProvider mimes = new FileExtensionContentTypeProvider();

        /// <summary>
        /// 允许访问的子目录（完整路径），null 为不限
        /// </summary>
        public List<string> list1 { get; set; }

        public void AddRoot(Root root)
        {
            // Volume ids follow registration order, so the second root gets v2_; hashes carry this
            // prefix so Resolve can pick the root.
            root.VolumeId = "v" + (roots.Count + 1) + "_";
            roots.Add(root);
        }

        internal static Dictionary<string, object> Error(string code)
        {
            // Errors are returned as a one-key dictionary holding the code rather than thrown.
            return new Dictionary<string, object> { { "error", code } };
        }

        private static string Top(Root root)
        {
            // Returns the root path without a trailing separator, the form every comparison in
            // this class uses.
            return root.RootDirectory.FullName.TrimEnd(Path.DirectorySeparatorChar);
        }

        private static bool Under(string path, string dir)
        {
            // Requiring a separator after dir avoids plain prefix matches, so /data/ab is not
            // under /data/a.
            return path == dir || path.StartsWith(dir + Path.DirectorySeparatorChar);
        }

        private string Hash(Root root, string path)
        {
            // Paths become root-relative with forward slashes and a leading slash; the root itself
            // yields "." and is mapped to "/".
            string rel = "/" + Path.GetRelativePath(Top(root), path).Replace('\\', '/');
            if (rel == "/.")
                rel = "/";
            // Uses URL-safe Base64 without padding, so the root of the first volume hashes to
            // v1_Lw.
            return root.VolumeId + Convert.ToBase64String(Encoding.UTF8.GetBytes(rel)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// 完整路径，在根目录（及 list1）之外时为 null
        /// </summary>
        private string Inside(Root root, string path)
        {
            // GetFullPath resolves .. segments before the checks, so a path that escapes the root
            // returns null.
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            // The root itself always passes, even when list1 does not include it.
            if (full == Top(root))
                return full;
            if (!Under(full, Top(root)))
                return null;
            // With list1 set, an item must be one of its folders or lie below one; folders above a
            // listed folder, other than the root, are therefore hidden.
            if (list1 != null && !list1.Any(dir => Under(full, Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar))))
                return null;
            return full;
        }

        private string Resolve(string hash, out Root root)
        {
            // Uses the first root whose volume id prefixes the hash; an empty hash or an unknown
            // prefix gives null.
            root = string.IsNullOrEmpty(hash) ? null : roots.FirstOrDefault(r => hash.StartsWith(r.VolumeId));
            if (root == null)
                return null;
            string b64 = hash.Substring(root.VolumeId.Length).Replace('-', '+').Replace('_', '/');
            // Restores the padding that Hash removed, up to a multiple of four, so Lw becomes
            // Lw==.
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            try
            {
                string rel = Encoding.UTF8.GetString(Convert.FromBase64String(b64));
                // The decoded path is rejoined to the root and still passes through Inside, so a
                // hash decoding to a path with .. segments that leave the root yields null.
                return Inside(root, Path.Combine(Top(root), rel.TrimStart('/')));
            }
            catch (FormatException)
            {
                // Malformed Base64 is treated like an unknown hash.
                return null;
            }
        }

        private static bool IsLocked(Root root, string path)
        {
            string rel = Path.GetRelativePath(Top(root), path).Replace('\\', '/');
            // Locked folders are compared as root-relative paths with slashes trimmed, so "/logs/"
            // locks logs and logs/a.txt but not logs2; a null list locks nothing.
            return root.LockedFolders != null && root.LockedFolders.Any(f => rel == f.Trim('/') || rel.StartsWith(f.Trim('/') + "/"));
        }

        /// <summary>
        /// 不能在 path 中写入的原因，可写时为 null
        /// </summary>
        private static string Denied(Root root, string path)
        {
            // Read-only takes precedence over locked when both apply.
            return root.IsReadOnly ? "errPerm" : IsLocked(root, path) ? "errLocked" : null;
        }

        /// <summary>
        /// 不能删除、改名或剪切 path 的原因（根目录本身也不可）
        /// </summary>
        private static string DeniedItem(Root root, string path)
        {
            // The root itself can never be removed, renamed or cut.
            return path == Top(root) ? "errPerm" : Denied(root, path);
        }

        private static FileSystemInfo Info(string path)
        {
            // Anything that is not an existing directory is treated as a file, including a path
            // that does not exist.
            return Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        }

        private IEnumerable<FileSystemInfo> Children(Root root, DirectoryInfo dir)
        {
            // Children outside the allowed area are filtered out, so every listing honours list1.
            return dir.EnumerateFileSystemInfos().Where(c => Inside(root, c.FullName) != null);
        }

        private Dictionary<string, object> Entry(Root root, FileSystemInfo info)
        {
            string full = info.FullName.TrimEnd(Path.DirectorySeparatorChar);
            Dictionary<string, object> entry = new Dictionary<string, object>();
            // The root shows its alias and carries volumeid; every other entry carries phash, the
            // hash of its parent.
            entry["name"] = full == Top(root) ? root.Alias : info.Name;
            entry["hash"] = Hash(root, full);
            if (full == Top(root))
                entry["volumeid"] = root.VolumeId;
            else
                entry["phash"] = Hash(root, Path.GetDirectoryName(full));
            // The timestamp is the last write time in Unix seconds.
            entry["ts"] = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds();
            entry["read"] = 1;
            // write says whether new items may be created at this path; locked says whether this
            // item itself may not be removed, renamed or cut.
            entry["write"] = Denied(root, full) == null ? 1 : 0;
            entry["locked"] = DeniedItem(root, full) == null ? 0 : 1;
            if (info is DirectoryInfo dir)
            {
                entry["mime"] = "directory";
                // Directories report size 0, and files report their byte length.
                entry["size"] = 0;
                // dirs is 1 when at least one visible subfolder exists, so each listed folder is
                // enumerated once more.
                entry["dirs"] = Children(root, dir).Any(c => c is DirectoryInfo) ? 1 : 0;
            }
            else
            {
                entry["mime"] = ContentType(info.Name);
                entry["size"] = ((FileInfo)info).Length;
            }
            return entry;
        }

        private static string ContentType(string name)
        {
            // Unknown extensions fall back to application/octet-stream.
            return mimes.TryGetContentType(name, out string type) ? type : "application/octet-stream";
        }

        public object Open(string target, bool init, bool tree)
        {
            string path = Resolve(target, out Root root);
            // On an initial request with a missing or rejected target, the first root's top folder
            // is opened instead.
            if (path == null && init && roots.Count > 0)
            {
                root = roots[0];
                path = Top(root);
            }
            if (path == null)
                return Error("errAccess");
            if (!Directory.Exists(path))
                return Error("errFolderNotFound");

            DirectoryInfo cwd = new DirectoryInfo(path);
            // files starts with the visible children of the current folder.
            List<Dictionary<string, object>> files = Children(root, cwd).Select(c => Entry(root, c)).ToList();
            if (tree)
            {
                // With tree set, every root's own entry is added, then the subfolders at each
                // level from the current folder up to its root, so a client can draw the path as a
                // tree.
                foreach (Root r in roots)
                    files.Add(Entry(r, r.RootDirectory));
                // 根目录到当前目录路径上每层的子目录
                for (DirectoryInfo dir = cwd; dir != null && Under(dir.FullName.TrimEnd(Path.DirectorySeparatorChar), Top(root)); dir = dir.Parent)
                    files.AddRange(Children(root, dir).OfType<DirectoryInfo>().Select(c => Entry(root, c)));
                // Entries added more than once, such as the current folder's own subfolders, are
                // kept once by hash.
                files = files.GroupBy(f => f["hash"]).Select(g => g.First()).ToList();
            }

            // A relative path of "." means the root and gives an empty suffix; otherwise a
            // trailing slash is added, so a/b gives the options path Alias/a/b/.
            string rel = Path.GetRelativePath(Top(root), path).Replace('\\', '/');
            rel = rel == "." ? "" : rel + "/";
            Dictionary<string, object> answer = new Dictionary<string, object>
            {
                { "cwd", Entry(root, cwd) },
                { "files", files },
                { "options", new Dictionary<string, object>
                    {
                        { "path", root.Alias + "/" + rel },
                        { "url", root.Url + "/" + rel },
                        { "separator", "/" },
                        { "disabled", new string[0] },
                        { "uploadMaxSize", root.MaxUploadSizeInKb + "K" }
                    }
                }
            };
            // Only the initial response announces the API version and the upload limit.
            if (init)
            {
                answer["api"] = "2.1";
                answer["uplMaxSize"] = root.MaxUploadSizeInKb + "K";
            }
            return answer;
        }

        public object Tree(string target)
        {
            string path = Resolve(target, out Root root);
            if (path == null)
                return Error("errAccess");
            if (!Directory.Exists(path))
                return Error("errFolderNotFound");
            // Only subfolders are returned, each as a full entry.
            return new Dictionary<string, object> { { "tree", Children(root, new DirectoryInfo(path)).OfType<DirectoryInfo>().Select(c => Entry(root, c)).ToList() } };
        }

        /// <summary>
        /// 新建目录或空文件
        /// </summary>
        public object Make(string target, string name, bool directory)
        {
            string dir = Resolve(target, out Root root);
            // The new name is joined to the parent and checked by Inside, so a name whose ..
            // segments leave the root is refused with errAccess.
            string path = dir == null || string.IsNullOrEmpty(name) ? null : Inside(root, Path.Combine(dir, name));
            if (path == null)
                return Error("errAccess");
            if (!Directory.Exists(dir))
                return Error("errFolderNotFound");
            // Permission is checked on the new item's path, so creating inside a locked folder is
            // refused.
            string denied = Denied(root, path);
            if (denied != null)
                return Error(denied);
            // An existing file or folder with that name is never overwritten.
            if (File.Exists(path) || Directory.Exists(path))
                return Error("errExists");
            if (directory)
                Directory.CreateDirectory(path);
            else
                File.WriteAllBytes(path, new byte[0]);
            return new Dictionary<string, object> { { "added", new[] { Entry(root, Info(path)) } } };
        }

        public object Put(string target, string content)
        {
            string path = Resolve(target, out Root root);
            if (path == null)
                return Error("errAccess");
            if (!File.Exists(path))
                return Error("errFileNotFound");
            string denied = Denied(root, path);
            if (denied != null)
                return Error(denied);
            // A null content empties the file, and the text is written in File.WriteAllText's
            // default UTF-8 encoding.
            File.WriteAllText(path, content ?? "");
            return new Dictionary<string, object> { { "changed", new[] { Entry(root, Info(path)) } } };
        }

        public object Rename(string target, string name)
        {
            string path = Resolve(target, out Root root);
            // The new name stays in the same parent folder and must remain inside the allowed
            // area.
            string dest = path == null || string.IsNullOrEmpty(name) ? null : Inside(root, Path.Combine(Path.GetDirectoryName(path), name));
            if (dest == null)
                return Error("errAccess");
            if (!File.Exists(path) && !Directory.Exists(path))
                return Error("errFileNotFound");
            // The source must be removable and the destination writable; the source check's error
            // wins when both fail.
            string denied = DeniedItem(root, path) ?? Denied(root, dest);
            if (denied != null)
                return Error(denied);
            if (File.Exists(dest) || Directory.Exists(dest))
                return Error("errExists");
            if (Directory.Exists(path))
                Directory.Move(path, dest);
            else
                File.Move(path, dest);
            // The old hash is listed as removed and the renamed item as added, because an item's
            // hash changes with its path.
            return new Dictionary<string, object> { { "added", new[] { Entry(root, Info(dest)) } }, { "removed", new[] { target } } };
        }

        public object Remove(string[] targets)
        {
            List<string> removed = new List<string>();
            // Targets are handled in order and the first failure returns its error; items deleted
            // before it stay deleted and are not reported.
            foreach (string target in targets)
            {
                string path = Resolve(target, out Root root);
                if (path == null)
                    return Error("errAccess");
                string denied = DeniedItem(root, path);
                if (denied != null)
                    return Error(denied);
                // Folders are deleted together with all their contents.
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                else if (File.Exists(path))
                    File.Delete(path);
                else
                    return Error("errFileNotFound");
                removed.Add(target);
            }
            return new Dictionary<string, object> { { "removed", removed } };
        }

        /// <summary>
        /// 复制或剪切（cut）targets 到目录 dst
        /// </summary>
        public object Paste(string dst, string[] targets, bool cut)
        {
            // dst must resolve to an existing folder, and its root is used for the write checks
            // and the entries of the pasted items.
            string to = Resolve(dst, out Root toRoot);
            if (to == null)
                return Error("errAccess");
            if (!Directory.Exists(to))
                return Error("errFolderNotFound");
            List<object> added = new List<object>();
            List<string> removed = new List<string>();
            foreach (string target in targets)
            {
                string path = Resolve(target, out Root root);
                if (path == null)
                    return Error("errAccess");
                // Each item keeps its own name in the destination folder.
                string dest = Path.Combine(to, Path.GetFileName(path));
                // Copying only needs the destination to be writable, while cutting also needs the
                // source to be removable.
                string denied = (cut ? DeniedItem(root, path) : null) ?? Denied(toRoot, dest);
                if (denied != null)
                    return Error(denied);
                // Blocks pasting a folder into itself or one of its subfolders, such as a into
                // a/b.
                if (Under(to, path))
                    return Error("errCopyInItself");
                // Pasting into the folder that already holds the item also stops here, because the
                // destination equals the source.
                if (File.Exists(dest) || Directory.Exists(dest))
                    return Error("errExists");
                if (Directory.Exists(path))
                {
                    if (cut)
                        Directory.Move(path, dest);
                    else
                        CopyDirectory(new DirectoryInfo(path), dest);
                }
                else if (File.Exists(path))
                {
                    if (cut)
                        File.Move(path, dest);
                    else
                        File.Copy(path, dest);
                }
                else
                    return Error("errFileNotFound");
                // Only cut items are reported as removed, since copies leave their source in
                // place.
                if (cut)
                    removed.Add(target);
                added.Add(Entry(toRoot, Info(dest)));
            }
            return new Dictionary<string, object> { { "added", added }, { "removed", removed } };
        }

        private static void CopyDirectory(DirectoryInfo source, string dest)
        {
            // Copies the files, then recurses into each subfolder; a file already present at the
            // destination makes CopyTo throw.
            Directory.CreateDirectory(dest);
            foreach (FileInfo file in source.GetFiles())
                file.CopyTo(Path.Combine(dest, file.Name));
            foreach (DirectoryInfo dir in source.GetDirectories())
                CopyDirectory(dir, Path.Combine(dest, dir.Name));
        }

        public object Upload(string target, List<Stream> files, List<string> names)
        {
            string dir = Resolve(target, out Root root);
            if (dir == null)
                return Error("errAccess");
            if (!Directory.Exists(dir))
                return Error("errFolderNotFound");
            List<object> added = new List<object>();
            // files and names pair up by index; a failure stops the loop, and files written before
            // it remain.
            for (int i = 0; i < files.Count; i++)
            {
                // Only the file-name part of the client-supplied name is used, so any directory
                // parts are dropped.
                string path = Inside(root, Path.Combine(dir, Path.GetFileName(names[i])));
                if (path == null)
                    return Error("errAccess");
                string denied = Denied(root, path);
                if (denied != null)
                    return Error(denied);
                // The limit is in kilobytes, so MaxUploadSizeInKb 2048 allows up to 2,097,152
                // bytes.
                if (files[i].Length > root.MaxUploadSizeInKb * 1024)
                    return Error("errUploadFileSize");
                // File.Create replaces an existing file of the same name.
                using (FileStream stream = File.Create(path))
                    files[i].CopyTo(stream);
                added.Add(Entry(root, Info(path)));
            }
            return new Dictionary<string, object> { { "added", added } };
        }

        public FileAnswer GetFile(string target)
        {
            string path = Resolve(target, out Root root);
            // Returns errAccess when the hash cannot be resolved and errFileNotFound when it names
            // a folder or nothing.
            if (path == null || !File.Exists(path))
                return new FileAnswer { success = false, message = Error(path == null ? "errAccess" : "errFileNotFound") };
            // The content type is derived from the file extension.
            return new FileAnswer { success = true, FileName = Path.GetFileName(path), FileFullName = path, ContentType = ContentType(path) };
        }
    }
}
