using System;
using System.IO;
using System.Linq;
using Ixvino.IMR.Helper;

namespace Ixvino.IMR.UpperFile
{
    public class Startup
    {
        /// <summary>
        /// 虚拟路径（~/...）转物理路径，~ 为 basePath，为空时取 config.json 的 appsettings.skyDrivepath
        /// </summary>
        public string MapPath(string path, string basePath)
        {
            if (basePath == null)
            {
                dynamic DLLConfigs = JsonHelper.ReadJsonToModel<object>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json"));
                basePath = DLLConfigs.appsettings.skyDrivepath;
            }
            string[] parts = path.TrimStart('~').Split('/', StringSplitOptions.RemoveEmptyEntries);
            return Path.GetFullPath(Path.Combine(new[] { basePath }.Concat(parts).ToArray()));
        }
    }
}
