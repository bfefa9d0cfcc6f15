/*
 * Builds an update package for one upper entity, and separately a nested description of that
 * entity's channels, devices and variables. GetPackage first calls GetData, which raises the
 * entity's SVERSION, records the last user and time, saves, and then loads the related rows into a
 * DeployModel. When DATA is requested, those lists are copied by reflection into a freshly created
 * SQLite file. A text file naming imrcore.exe is always written, and protocol DLLs, front.zip and
 * imrcore.zip are added according to the requested content keys. All of these are streamed into an
 * in-memory zip archive whose bytes are returned, and the temporary SQLite and text files are
 * deleted once written. GetProtocol reads the same tables without changing them.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.IO;
using SharpCompress.Common;
using SharpCompress.Writers;
using Ixvino.IMR.Model;
using Newtonsoft.Json;
using Ixvino.IMR.Protocol;
using System.Reflection;
using Ixvino.IMR.Helper;
using Ixvino.IMR.Socket;
using Microsoft.EntityFrameworkCore;

namespace Ixvino.IMR.WebApi
{
    /// <summary>
    /// The db context and LoginUser used here are not declared in this class and come from BaseApi.
    /// Each method works on one upper entity identified by its primary key.
    /// </summary>
    public class Deploy : BaseApi
    {
        /// <summary>
        /// 升级包
        /// </summary>
        /// <param name="synccontent">DATA,FIRMWARE,FRONTPACKAGE,PROTOCOL</param>
        /// <param name="pk_upper_entity"></param>
        /// <returns></returns>
        public Byte[] GetPackage(String[] synccontent, Guid pk_upper_entity)
        {
            // An empty path means the item is not part of the package, and the archive steps below
            // skip empty paths.
            string dbsqlite = "";
            List<String> protocolFiles = new List<string>();
            string FirmwarePath = "";
            String FrontPackagePath = "";
            string configpath = "";
            
            // This runs before synccontent is looked at, so every call raises and saves the stored
            // version, even when DATA is not requested.
            var data = this.GetData(pk_upper_entity);
            // configpath is always set, so this one-line text file is in every package. Its name
            // is the entity key plus .txt, and it is written to the current working directory.
            configpath = Path.Combine(Directory.GetCurrentDirectory(), pk_upper_entity.ToString() + ".txt");
            if (System.IO.File.Exists(configpath)) System.IO.File.Delete(configpath);
            List<string> configstrs = new List<string>();
            configstrs.Add("imrcore.exe");
            System.IO.File.WriteAllLines(configpath, configstrs);

            // This test uses IndexOf on each entry, so any entry that merely contains DATA selects
            // it. The other keys below need an exact element match through Contains.
            if (synccontent.Any(s => s.IndexOf("DATA") > -1)) //同步dbsqlite
            {

                dbsqlite = Path.Combine(Directory.GetCurrentDirectory(), pk_upper_entity.ToString() + ".sqlite");
                using (DeployDbContext db = new DeployDbContext(dbsqlite))
                {
                    // The existing file is deleted first so that rows from an earlier package for
                    // the same entity cannot survive into this one.
                    bool delflag = db.Database.EnsureDeleted();
                    bool createflag = db.Database.EnsureCreated();
                    db.Database.Migrate();
                }

                // Every public property of the context is inspected, and only names containing KR_
                // are treated as tables.
                PropertyInfo[] pis = typeof(DeployDbContext).GetProperties();


                // A second context is opened on the schema that the first one has just created and
                // disposed.
                using (DeployDbContext db = new DeployDbContext(dbsqlite))
                {
                    try
                    {
                        foreach (PropertyInfo pi in pis)
                        {
                            if (pi.Name.IndexOf("KR_") < 0) continue;
                            // Tables are matched to DeployModel by property name. A table with no
                            // counterpart, or whose value is not an IList, gets no rows and stays
                            // empty in the file.
                            PropertyInfo dataPi = typeof(DeployModel).GetProperty(pi.Name);
                            //如果实体里面含有这个表名
                            if (dataPi != null)
                            {
                                //有可能是配置里面多了表
                                System.Collections.IList rows = dataPi.GetValue(data) as System.Collections.IList;
                                if (rows != null)
                                {
                                    // Add is looked up by reflection because each set has a
                                    // different element type. Each invoked Add only marks the item
                                    // for insertion, and nothing is written until SaveChanges.
                                    var methodadd = pi.PropertyType.GetMethod("Add");
                                    //获取这个表是“List”类型，并拿到list遍历，
                                    foreach (object item in rows)
                                    {
                                        //  Add方法
                                        methodadd.Invoke(pi.GetValue(db), new Object[] { item });
                                    }

                                }
                                //只是个模型，不是一张表
                                else
                                {

                                }
                            }
                            //只是个模型，不是一张表
                            else
                            {

                            }
                        }
                        // All tables are inserted by this single SaveChanges call.
                        var result = db.SaveChanges();
                    }
                    catch(Exception ex)
                    {
                        // The exception is logged and rethrown, so GetPackage stops before any
                        // archive is built.
                        Console.WriteLine(ex);
                        throw;
                    }

                }
                // Clearing the pools stops pooled connections from holding the file open while it
                // is read and deleted further down.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            }

            if (synccontent.Contains("PROTOCOL"))
            {
                // Protocol is loaded with each channel because its SDLLFILE names the two DLLs.
                // For example, a file name X gives protocol/X.dll and protocol/X.Config.dll under
                // AssemblyPath.
                var channels = db.KR_CHANNEL.Where(row => row.DR == false && row.PK_UPPER_ENTITY == pk_upper_entity).Include(row => row.Protocol).ToList();
                foreach (KR_CHANNEL channel in channels)
                {
                    protocolFiles.Add(Path.Combine(AssemblyPath, "protocol", channel.Protocol.SDLLFILE + ".dll"));
                    protocolFiles.Add(Path.Combine(AssemblyPath, "protocol", channel.Protocol.SDLLFILE + ".Config.dll"));
                }
                //升级包里面需要内置变量实体，报警变量实体
                protocolFiles.Add(Path.Combine(AssemblyPath, "protocol", "Ixvino.IMR.Protocol.InnerVariable.dll"));
                protocolFiles.Add(Path.Combine(AssemblyPath, "protocol", "Ixvino.IMR.Protocol.AlarmVariable.dll"));
            }

            if (synccontent.Contains("FRONTPACKAGE"))
            {
                // Unlike protocol files, this path is not checked for existence, so File.OpenRead
                // throws if front.zip is absent.
                FrontPackagePath = Path.Combine(AssemblyPath, "front.zip");
            }

            if (synccontent.Contains("FIRMWARE"))
            {
                // As with front.zip, a missing imrcore.zip makes File.OpenRead throw.
                FirmwarePath = Path.Combine(AssemblyPath, "imrcore.zip");
            }

            string datapath = Path.Combine(Directory.GetCurrentDirectory(), pk_upper_entity.ToString() + ".zip");
            Byte[] bytes = new Byte[0];
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    // Entries are BZip2-compressed inside a zip container. LeaveStreamOpen keeps
                    // ms usable after the writer is disposed, and disposing the writer is what
                    // finishes the archive before ToArray.
                    using (var writer = WriterFactory.OpenWriter(ms, ArchiveType.Zip, new WriterOptions(CompressionType.BZip2) { LeaveStreamOpen = true }))
                    {
                        // Entry names are bare file names, so the archive is flat: the key-named
                        // .sqlite and .txt files, then the protocol DLLs, then imrcore.zip, then
                        // front.zip.
                        if (!String.IsNullOrEmpty(dbsqlite))
                        {
                            using (Stream source = File.OpenRead(dbsqlite))
                            {
                                FileInfo fsi = new FileInfo(dbsqlite);
                                writer.Write(fsi.Name, source);
                            }
                            // The file is deleted only after its read stream is closed.
                            File.Delete(dbsqlite);
                        }

                        if (!String.IsNullOrEmpty(configpath))
                        {
                            using (Stream source = File.OpenRead(configpath))
                            {
                                FileInfo fsi = new FileInfo(configpath);
                                writer.Write(fsi.Name, source);
                            }
                            File.Delete(configpath);
                        }

                        foreach (String path in protocolFiles)
                        {
                            if (String.IsNullOrEmpty(path)) continue;
                            // Missing protocol files are left out without an error.
                            if (!File.Exists(path)) continue;
                            using (Stream source = File.OpenRead(path))
                            {
                                FileInfo fsi = new FileInfo(path);
                                writer.Write(fsi.Name, source);
                            }
                        }

                        if (!String.IsNullOrEmpty(FirmwarePath))
                        {
                            using (Stream source = File.OpenRead(FirmwarePath))
                            {
                                FileInfo fsi = new FileInfo(FirmwarePath);
                                writer.Write(fsi.Name, source);
                            }
                        }

                        if (!String.IsNullOrEmpty(FrontPackagePath))
                        {
                            using (Stream source = File.OpenRead(FrontPackagePath))
                            {
                                FileInfo fsi = new FileInfo(FrontPackagePath);
                                writer.Write(fsi.Name, source);
                            }
                        }
                    }

                    // This runs after the writer's using block has ended, so the buffer holds the
                    // completed archive.
                    bytes = ms.ToArray();

                }

            }

            return bytes;
        }
        /// <summary>
        /// 根据上级实体ID获取部署模型(SVERSION升级)
        /// </summary>
        /// <param name="pk_upper_entity"></param>
        /// <returns></returns>
        private DeployModel GetData(Guid pk_upper_entity)
        {
            // Single throws when no row, or more than one row, has this key.
            var upper = db.KR_UPPER_ENTITY.Single(row => row.PK == pk_upper_entity);

            // An empty version starts at 1.1.0. Otherwise the middle part is incremented: 1.4.2
            // becomes 1.5.2. If any of the first three parts is not an integer, the version is
            // left unchanged.
            if (string.IsNullOrEmpty(upper.SVERSION))
            {
                upper.SVERSION = "1.1.0";
            }
            else
            {
                var versionParts = upper.SVERSION.Split('.');
                int vs1, vs2, vs3;
                if (int.TryParse(versionParts[0], out vs1) && int.TryParse(versionParts[1], out vs2) && int.TryParse(versionParts[2], out vs3))
                {
                    vs2 = vs2 + 1;
                    upper.SVERSION = vs1.ToString() + "." + vs2.ToString() + "." + vs3.ToString();
                }

            }
            upper.SLASTTIME = DateTime.Now;
            upper.SLASTUSER = this.LoginUser.User.SLOGINNAME;
            // The change is saved before the model is loaded, so the KR_UPPER_ENTITY row in the
            // package carries the new version.
            var count = this.db.SaveChanges();



            // Widgets are taken from all entities. The entity itself must not be marked deleted,
            // because the next lines read KR_UPPER_ENTITY[0].
            DeployModel dm = new DeployModel
            {
                KR_WIDGET = db.KR_WIDGET.Where(row => !row.DR).ToList(),
                KR_UPPER_ENTITY = db.KR_UPPER_ENTITY.Where(row => !row.DR && row.PK == pk_upper_entity).ToList()
            };
            dm.KR_UPPER = db.KR_UPPER.Where(row => row.PK == dm.KR_UPPER_ENTITY[0].PK_UPPER).ToList();
            dm.KR_COMPANY = db.KR_COMPANY.Where(row => !row.DR && row.PK == dm.KR_UPPER_ENTITY[0].PK_COMPANY).ToList();
            dm.KR_PROJECT = db.KR_PROJECT.Where(row => !row.DR && row.PK == dm.KR_UPPER_ENTITY[0].PK_PROJECT).ToList();
            dm.KR_CHANNEL = db.KR_CHANNEL.Where(row => row.DR == false && row.PK_UPPER_ENTITY == pk_upper_entity).ToList();

            // The lookups from here on read KR_COMPANY[0], so the entity's company must exist and
            // not be deleted. Without a project, databases are filtered by company only.
            if (dm.KR_PROJECT.Count == 0)
                dm.KR_DB = db.KR_DB.Where(row => row.DR == false && row.PK_COMPANY == dm.KR_COMPANY[0].PK).ToList();
            else
                dm.KR_DB = db.KR_DB.Where(row => row.DR == false && row.PK_COMPANY == dm.KR_COMPANY[0].PK && row.PK_PROJECT == dm.KR_PROJECT[0].PK).ToList();

            //------------下发页面的设备，只有设备和通道的协议配置文件（省略SVARIABLE）
            dm.KR_DEVICE = db.KR_DEVICE.Where(row => row.DR == false && row.PK_UPPER_ENTITY == pk_upper_entity).ToList();
            dm.KR_FOLDER = db.KR_FOLDER.Where(row => !row.DR && row.PK_UPPER_ENTITY == pk_upper_entity).ToList();
            dm.KR_PAGE = db.KR_PAGE.Where(row => row.DR == false && row.PK_UPPER_ENTITY == pk_upper_entity).ToList();
            dm.KR_PAGE_CONTENT = db.KR_PAGE_CONTENT.Where(row => row.DR == false && row.PK_UPPER_ENTITY == pk_upper_entity).ToList();
            dm.KR_PAGE_EVENT = db.KR_PAGE_EVENT.Where(row => row.DR == false && row.PK_UPPER_ENTITY == pk_upper_entity).ToList();
            //协议和协议配置文件
            dm.KR_PROTOCOL = db.KR_PROTOCOL.Where(row => !row.DR).ToList();
            // Holds the channel keys followed by the device keys. Protocol configs share the
            // primary key of the channel or device they belong to, as GetProtocol also assumes.
            var pkconfigs = new Guid[dm.KR_CHANNEL.Count + dm.KR_DEVICE.Count];
            int j = 0;
            foreach (KR_CHANNEL kr_channel in dm.KR_CHANNEL)
            {
                pkconfigs[j] = kr_channel.PK;
                j++;
            }
            foreach (KR_DEVICE kr_device in dm.KR_DEVICE)
            {
                pkconfigs[j] = kr_device.PK;
                j++;
            }
            dm.KR_PROTOCOL_CONFIG = db.KR_PROTOCOL_CONFIG.Where(row => row.DR == false && pkconfigs.Contains(row.PK)).ToList(); //每次更新，协议仍然加载所有，这里管理放开

            //------------

            Guid pk_project = dm.KR_PROJECT.Count == 0 ? Guid.Empty : dm.KR_PROJECT[0].PK;
            // pk_project is Guid.Empty when there is no project. The filter also takes any role
            // without a department, whatever its company.
            dm.KR_ROLE = db.KR_ROLE.Where(row => row.DR == false && ((row.PK_COMPANY == dm.KR_COMPANY[0].PK && row.PK_PROJECT == pk_project) || (!row.PK_DEPARTMENT.HasValue))).ToList();
            dm.KR_DEPARTMENT = db.KR_DEPARTMENT.Where(row => row.DR == false && row.PK_COMPANY == dm.KR_COMPANY[0].PK && row.PK_PROJECT == pk_project).ToList();
            var pkroles = new Guid[dm.KR_ROLE.Count];
            for (int m = 0; m < dm.KR_ROLE.Count; m++)
            {
                pkroles[m] = dm.KR_ROLE[m].PK;
            }
            // Users are collected in two ways: through role links to the roles above, and as every
            // user of the company.
            dm.KR_USER_ROLE = db.KR_USER_ROLE.Where(row => !row.DR && pkroles.Contains(row.PK_ROLE)).ToList();
            var pkusers = new Guid[dm.KR_USER_ROLE.Count];
            for (int m = 0; m < dm.KR_USER_ROLE.Count; m++)
            {
                pkusers[m] = dm.KR_USER_ROLE[m].PK_USER;
            }
            dm.KR_USER = db.KR_USER.Where(row => row.DR == false && (row.PK_COMPANY == dm.KR_COMPANY[0].PK || pkusers.Contains(row.PK))).ToList();

            dm.KR_USER_PROJECT = db.KR_USER_PROJECT.Where(row => row.DR == false && row.PK_PROJECT == pk_project).ToList();

            // Admin users with no company (Guid.Empty) are given this company in the package, plus
            // a new user-project link to pk_project.
            foreach (KR_USER item in dm.KR_USER)
            {
                if (Guid.Empty.Equals(item.PK_COMPANY) && (item.STYPE.Equals(KR_USER_STYPE.ADMIN) || item.STYPE.Equals(KR_USER_STYPE.ADMIN_SHADOW)))
                {
                    item.PK_COMPANY = dm.KR_COMPANY[0].PK;
                    dm.KR_USER_PROJECT.Add(new KR_USER_PROJECT()
                    {
                        PK = Guid.NewGuid(),
                        DR = false,
                        PK_PROJECT = pk_project,
                        PK_USER = item.PK,
                        SINPUTTIME = DateTime.Now,
                        SINPUTUSER = item.SINPUTUSER
                    });
                }
            }


            dm.KR_VARIABLE = db.KR_VARIABLE.Where(row => row.DR == false && row.PK_UPPER_ENTITY == pk_upper_entity).ToList();
            // Programs with PK_UPPER_ENTITY equal to Guid.Empty are shared by all entities and are
            // always included.
            dm.KR_PROG = db.KR_PROG.Where(row => row.DR == false && (row.PK_UPPER_ENTITY == pk_upper_entity || row.PK_UPPER_ENTITY == Guid.Empty)).ToList();
            var pkprogs = new Guid[dm.KR_PROG.Count];
            for (int i = 0; i < dm.KR_PROG.Count; i++)
            {
                pkprogs[i] = dm.KR_PROG[i].PK;
            }
            // Program code rows are matched by their own PK, which equals the program's key.
            dm.KR_PROG_CODE = db.KR_PROG_CODE.Where(row => row.DR == false && pkprogs.Contains(row.PK)).ToList();

            // Powers not tied to any entity are included along with this entity's powers.
            // Role-power links are then chosen by power only, not by role.
            dm.KR_POWER = db.KR_POWER.Where(row => (!row.PK_UPPER_ENTITY.HasValue || row.PK_UPPER_ENTITY == pk_upper_entity) && !row.DR).ToList();
            var pkpowers = new Guid[dm.KR_POWER.Count];

            int k = 0;
            foreach (KR_POWER item in dm.KR_POWER)
            {
                pkpowers[k] = item.PK;
                k++;
            }

            dm.KR_ROLE_POWER = db.KR_ROLE_POWER.Where(row => pkpowers.Contains(row.PK_POWER) && !row.DR).ToList();


            return dm;
        }



        /// <summary>
        /// Returns a dictionary with the single key Protocol, whose array holds one ExpandoObject
        /// per non-deleted channel of the entity, with its devices and their variables nested as
        /// Devices and Datas. Configs are the JSON in SCONFIG, deserialized into ConfigModel lists,
        /// and an empty list is used when no config row exists. Each channel and device runs its
        /// own queries, so database round trips grow with their number. Nothing is saved.
        /// </summary>
        public Dictionary<string, object[]> GetProtocol(Guid upperEntityPK)
        {
            Dictionary<string, object[]> root = new Dictionary<string, object[]>(); //全部内容


            List<KR_CHANNEL> channels = new List<KR_CHANNEL>();
            channels = db.KR_CHANNEL.Where(row => row.PK_UPPER_ENTITY == upperEntityPK && row.DR == false).ToList();
            List<object> arrProtocol = new List<object>();
            foreach (KR_CHANNEL chn in channels)
            {
                dynamic itemP = new ExpandoObject();
                itemP.PK = chn.PK;
                itemP.Name = chn.SCHANNELNAME;
                itemP.Code = chn.SCHANNELCODE;
                itemP.Type = chn.SCHANNELTYPE;
                // SingleOrDefault throws if several non-deleted protocols share the key.
                KR_PROTOCOL protocol = db.KR_PROTOCOL.Where(row => row.PK == chn.PK_PROTOCOL && !row.DR).SingleOrDefault();
                itemP.ProtocolDLL = protocol.SDLLFILE;

                // The config row is found by the channel's own key, matching how GetData collects
                // configs.
                KR_PROTOCOL_CONFIG protocolConfig = db.KR_PROTOCOL_CONFIG.Where(row => row.PK == chn.PK && !row.DR).SingleOrDefault();
                List<ConfigModel> clist = new List<ConfigModel>();
                if (protocolConfig != null)
                {
                    clist = JsonConvert.DeserializeObject<List<ConfigModel>>(protocolConfig.SCONFIG);
                }
                itemP.Config = clist;

                // Devices must belong to both this entity and this channel.
                List<KR_DEVICE> deviceitems = db.KR_DEVICE.Where(row => row.PK_UPPER_ENTITY == upperEntityPK && row.PK_CHANNEL == chn.PK && row.DR == false).ToList();
                List<object> devices = new List<object>();
                foreach (KR_DEVICE d in deviceitems)
                {
                    dynamic itemd = new ExpandoObject();
                    itemd.PK = d.PK;
                    itemd.Name = d.SDEVICENAME;
                    itemd.Code = d.SDEVICECODE;

                    KR_PROTOCOL_CONFIG devicecfg = db.KR_PROTOCOL_CONFIG.Where(row => row.PK == d.PK && !row.DR).SingleOrDefault();
                    List<ConfigModel> clistd = new List<ConfigModel>();
                    if (devicecfg != null)
                    {
                        clistd = JsonConvert.DeserializeObject<List<ConfigModel>>(devicecfg.SCONFIG);
                    }
                    itemd.Config = clistd;

                    // Variables are attached per device, so a variable whose PK_DEVICE matches no
                    // listed device does not appear.
                    List<KR_VARIABLE> varitems = db.KR_VARIABLE.Where(row => row.PK_UPPER_ENTITY == upperEntityPK && row.PK_DEVICE == d.PK && row.DR == false).ToList();
                    List<object> vars = new List<object>();
                    foreach (KR_VARIABLE variable in varitems)
                    {
                        dynamic itemvar = new ExpandoObject();
                        itemvar.Address = variable.SVARADDRESS;
                        itemvar.Formular = variable.SFORMULA;
                        itemvar.FullName = variable.SVARCODE;
                        itemvar.Name = variable.SVARNAME;
                        itemvar.PK = variable.PK;
                        itemvar.Type = variable.SVARTYPE;
                        itemvar.SARCHIVEMODE = variable.SARCHIVEMODE;
                        itemvar.IUPDATEPERIOD = variable.IUPDATEPERIOD;
                        itemvar.Category = variable.SVARCATEGORY;
                        vars.Add(itemvar);
                    }
                    itemd.Datas = vars.ToArray();
                    devices.Add(itemd);
                }
                itemP.Devices = devices.ToArray();




                arrProtocol.Add(itemP);


            }
            // Channels are added to root only after all of them are built, so root always has
            // exactly one entry, even when there are no channels.
            root.Add("Protocol", arrProtocol.ToArray());


            return root;
        }
    }
}
