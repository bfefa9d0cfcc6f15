/*
 * Downloads a deploy package from the cloud endpoint on a thread-pool task and applies its entries
 * next to the local database file. SQLite databases are merged into the local database, DLLs go to
 * the protocol folder, and two nested archives are unpacked over the application and web folders.
 * Afterwards the version numbers are reloaded and completed is called, while any exception goes to
 * failed instead. Deploy itself returns before this work runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Ixvino.IMR.Database;
using Ixvino.IMR.Upper;
using Newtonsoft.Json;
using SharpCompress.Archives;

namespace Ixvino.IMR.UpperLibrary
{
    /// <summary>
    /// 上位机命令：从云端下载升级包并部署
    /// </summary>
    public static class SocketCommand
    {
        public static void Deploy(string[] deploytype, Guid sessionid, string websocketsessionid, EventHandler completed, Action<object, Exception> failed)
        {
            // Both callbacks are invoked on the task's thread with a null sender, not on the
            // caller's thread.
            Task.Run(() =>
            {
                try
                {
                    string basedir = Path.GetDirectoryName(HeartbeatService.dbfilepath);
                    string jsonargs = JsonConvert.SerializeObject(new { synccontent = deploytype, pk_upper_entity = HeartbeatService.pkupperentity });
                    // The deploy types and the upper entity key travel as URL-escaped JSON in the
                    // query string, together with the cloud session id.
                    string url = $"{HeartbeatService.cloudurl}/IMR/GetData?sessionid={sessionid}&prefix=Ixvino.IMR.WebApi&classname=Deploy&methodname=GetPackage&jsonargs={Uri.EscapeDataString(jsonargs)}";
                    byte[] package;
                    using (var http = new HttpClient())
                    {
                        var response = http.GetAsync(url).Result;
                        // A non-success HTTP status throws here and ends the whole deploy through
                        // failed.
                        response.EnsureSuccessStatusCode();
                        package = response.Content.ReadAsByteArrayAsync().Result;
                    }
                    using (var archive = ArchiveFactory.OpenArchive(new MemoryStream(package)))
                    {
                        // Directory entries and files matching none of the names below are
                        // skipped, and only the file-name part of each key is used for matching.
                        foreach (var entry in archive.Entries.Where(e => !e.IsDirectory))
                        {
                            string name = Path.GetFileName(entry.Key);
                            if (name.EndsWith(".sqlite"))
                            {
                                // The downloaded database goes to a uniquely named temp file so it
                                // cannot collide with the live database or with an earlier run.
                                string newdb = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + name);
                                Save(entry, newdb);
                                // Deploy types are lowercased to find their table lists, so
                                // "Device" uses dataTables["device"] and unknown types add
                                // nothing. The toUpdateTable list is always added, and duplicates
                                // are removed.
                                var tables = deploytype.Where(t => HeartbeatService.dataTables.ContainsKey(t.ToLower())).SelectMany(t => HeartbeatService.dataTables[t.ToLower()]);
                                var command = new DataCommand { DirectoryName = basedir, toUpdateTables = tables.Concat(HeartbeatService.dataTables["toUpdateTable"]).Distinct().ToArray() };
                                bool updated = command.ToUpdateData(newdb, HeartbeatService.dbfilepath);
                                // Clearing the SQLite pools releases pooled connections to the
                                // temp file before it is deleted.
                                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                                File.Delete(newdb);
                                // Entries handled before a failing one stay written, and the
                                // exception reaches failed.
                                if (!updated) throw new Exception("数据更新失败");
                            }
                            else if (name.EndsWith(".dll"))
                                Save(entry, Path.Combine(basedir, "protocol", name));
                            else if (name == "imrcore.zip" || name == "front.zip")
                            {
                                // imrcore.zip unpacks into the application folder and front.zip
                                // into its wwwroot subfolder, keeping each inner entry's relative
                                // path.
                                string target = name == "imrcore.zip" ? basedir : Path.Combine(basedir, "wwwroot");
                                var innerstream = new MemoryStream();
                                entry.OpenEntryStream().CopyTo(innerstream);
                                // The inner archive is buffered into a seekable stream and rewound
                                // so it can be opened from its start.
                                innerstream.Position = 0;
                                using (var inner = ArchiveFactory.OpenArchive(innerstream))
                                    foreach (var innerentry in inner.Entries.Where(e => !e.IsDirectory))
                                        Save(innerentry, Path.Combine(target, innerentry.Key));
                            }
                        }
                    }
                    // Re-reads SVERSION so the status message reflects the version now stored in
                    // the local database.
                    Ixvino.IMR.Upper.Version.Read();
                    completed(null, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    failed(null, ex);
                }
            });
        }

        private static void Save(IArchiveEntry entry, string path)
        {
            // Creates missing parent folders and overwrites an existing file of the same name.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var source = entry.OpenEntryStream())
            using (var target = File.Create(path))
                source.CopyTo(target);
        }
    }
}
