/*
 * Turns a JSON array of folder names into full paths under a base folder, creating each folder
 * that stays inside the base and returning those paths in input order.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Ixvino.IMR.UpperFile
{
    public class DeserlizeList
    {
        /// <summary>
        /// subFolder（JSON 数组的目录名）转为 folderPath 下的完整路径，不存在则创建；根目录外的名称忽略
        /// </summary>
        public List<string> detoList(string subFolder, string folderPath)
        {
            // The trailing separator makes the prefix check exact, so /data/files2 does not pass
            // for base /data/files, and a name that resolves to the base itself is skipped as
            // well.
            string top = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            List<string> list = new List<string>();
            foreach (string name in JsonConvert.DeserializeObject<List<string>>(subFolder))
            {
                // GetFullPath collapses .. segments, so a name like "../x" lands outside the base
                // and is dropped.
                string dir = Path.GetFullPath(Path.Combine(top, name)).TrimEnd(Path.DirectorySeparatorChar);
                if (!dir.StartsWith(top))
                    continue;
                Directory.CreateDirectory(dir);
                list.Add(dir);
            }
            return list;
        }
    }
}
