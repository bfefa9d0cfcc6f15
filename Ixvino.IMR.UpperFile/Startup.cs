/*
 * Maps a "~/..." virtual path to an absolute path under a base folder, and rejects any result that
 * falls outside that folder's Files subfolder.
 */
using System;
using System.IO;
using System.Linq;
using Ixvino.IMR.Helper;

namespace Ixvino.IMR.UpperFile
{
    public class Startup
    {
        /// <summary>
        /// 虚拟路径（~/Files/...）转物理路径，~ 为 basePath，为空时取 config.json 的 appsettings.skyDrivepath；
        /// 结果不在 basePath/Files 之内时抛出异常
        /// </summary>
        public string MapPath(string path, string basePath)
        {
            if (basePath == null)
            {
                // With no base path given, the base is read from the appsettings.skyDrivepath
                // value of config.json in the application's base directory.
                dynamic DLLConfigs = JsonHelper.ReadJsonToModel<object>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json"));
                basePath = DLLConfigs.appsettings.skyDrivepath;
            }
            string[] parts = path.TrimStart('~').Split('/', StringSplitOptions.RemoveEmptyEntries);
            // GetFullPath resolves ".." segments, so "~/Files/../x" ends up beside Files and is
            // rejected below.
            string full = Path.GetFullPath(Path.Combine(new[] { basePath }.Concat(parts).ToArray()));
            string files = Path.GetFullPath(Path.Combine(basePath, "Files"));
            // Appending the separator stops a sibling such as "FilesOld" from passing as a prefix
            // match; Files itself is allowed.
            if (full != files && !full.StartsWith(files + Path.DirectorySeparatorChar))
            {
                throw new UnauthorizedAccessException("目录不在 Files 之内：" + path);
            }
            return full;
        }
    }
}
