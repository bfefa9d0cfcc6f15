/*
 * Describes one managed file root. setroot assigns the directory and its URL together; the other
 * members are a read-only flag, an alias, an upload limit in KB and locked folders relative to
 * that root.
 */
using System.Collections.Generic;
using System.IO;

namespace Ixvino.IMR.UpperFile
{
    /// <summary>
    /// 文件管理的根目录
    /// </summary>
    public class Root
    {
        public DirectoryInfo RootDirectory { get; private set; }

        public string Url { get; private set; }

        public bool IsReadOnly { get; set; }

        public string Alias { get; set; }

        public double MaxUploadSizeInKb { get; set; }

        /// <summary>
        /// 锁定的目录（相对根目录），目录本身及其内容不可修改
        /// </summary>
        public List<string> LockedFolders { get; set; }

        internal string VolumeId { get; set; }

        public void setroot(DirectoryInfo directory, string url)
        {
            RootDirectory = directory;
            Url = url;
        }
    }
}
