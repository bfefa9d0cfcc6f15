/*
 * Dispatches file manager requests to a FileSystemDriver. Process picks a driver call by the cmd
 * parameter, and ProcessUpload passes uploaded streams through. Driver results are returned
 * unchanged, and an IOException becomes the driver's error dictionary with the exception message.
 * setDriver must be called before either method.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Ixvino.IMR.UpperFile
{
    /// <summary>
    /// 文件管理命令的入口（cmd 及其参数，见 IMRController 的 connector）
    /// </summary>
    public class Connector
    {
        private FileSystemDriver driver;

        public void setDriver(FileSystemDriver driver)
        {
            this.driver = driver;
        }

        public object Process(Dictionary<string, string> parameters)
        {
            // Missing keys read as null, and the flags init, tree and cut are true only for the
            // exact value "1".
            string Get(string key) => parameters.TryGetValue(key, out string value) ? value : null;
            // 多个 targets[] 由 StringValues 以逗号连接
            string[] targets = (Get("targets[]") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                // A missing or unknown cmd yields errUnknownCmd, and exceptions other than
                // IOException propagate to the caller.
                switch (Get("cmd"))
                {
                    case "open":
                        return driver.Open(Get("target"), Get("init") == "1", Get("tree") == "1");
                    case "tree":
                        return driver.Tree(Get("target"));
                    case "mkdir":
                        return driver.Make(Get("target"), Get("name"), true);
                    case "mkfile":
                        return driver.Make(Get("target"), Get("name"), false);
                    case "put":
                        return driver.Put(Get("target"), Get("content"));
                    case "rename":
                        return driver.Rename(Get("target"), Get("name"));
                    case "rm":
                        // rm and paste take their items from targets[], so "a,b,,c" becomes three
                        // hashes and an absent key gives an empty array.
                        return driver.Remove(targets);
                    case "paste":
                        return driver.Paste(Get("dst"), targets, Get("cut") == "1");
                    case "file":
                        return driver.GetFile(Get("target"));
                    default:
                        return FileSystemDriver.Error("errUnknownCmd");
                }
            }
            catch (IOException ex)
            {
                return FileSystemDriver.Error(ex.Message);
            }
        }

        public object ProcessUpload(string target, List<Stream> files, List<string> fileNames)
        {
            try
            {
                return driver.Upload(target, files, fileNames);
            }
            catch (IOException ex)
            {
                return FileSystemDriver.Error(ex.Message);
            }
        }
    }

    /// <summary>
    /// cmd=file 的结果，IMRController 以 dynamic 读取
    /// </summary>
    public class FileAnswer
    {
        /// <summary>
        /// Spelling and case of these properties must stay as they are, because dynamic reads bind
        /// by member name.
        /// </summary>
        public bool success { get; set; }
        public string FileName { get; set; }
        public string FileFullName { get; set; }
        public string ContentType { get; set; }
        public object message { get; set; }
    }
}
