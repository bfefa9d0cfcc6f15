/*
 * Manages protocol templates and their stored configuration: paged and full listings, validated
 * upserts, soft deletes and the batch creation of channels from a template. A template and its
 * KR_PROTOCOL_CONFIG row share one PK, so GetTemplateConfig, SaveTemplateConfig and
 * BatchSaveChannel all look the configuration up by the template's PK, while BatchSaveChannel
 * gives each new channel its own config row keyed by the channel PK. Configuration entries are
 * ConfigModel lists stored as JSON; when none match yet, they are discovered by reflection from
 * the protocol's companion Config assembly. Each write method ends with a single SaveChanges on
 * the shared db context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ixvino.IMR.Protocol;
using Newtonsoft.Json;
using System.Linq;
using System.Reflection;
using Ixvino.IMR.Model;

namespace Ixvino.IMR.WebApi
{
    public class ProtocolTemplate : BaseApi
    {
        public object GetListByPage(int pageIndex = 0, int pageSize = 10, Guid? pk_protocol = null)
        {
            List<KR_PROTOCOL_TEMPLATE> list = new List<KR_PROTOCOL_TEMPLATE>();
            IQueryable<KR_PROTOCOL_TEMPLATE> allData = null;
            // With a protocol filter rows come newest first; without one, oldest first. Deleted
            // rows are excluded either way.
            if (pk_protocol.HasValue)
            {
                allData = db.KR_PROTOCOL_TEMPLATE
                    .Where(row => row.DR == false && row.PK_PROTOCOL == pk_protocol)
                    .OrderByDescending(row => row.SINPUTTIME);
            }
            else
            {
                allData = db.KR_PROTOCOL_TEMPLATE
                    .Where(row => row.DR == false)
                    .OrderBy(row => row.SINPUTTIME);
            }

            // pageIndex is zero-based. With 25 matching rows and pageSize 10, page 2 skips 20 and
            // returns 5 rows; page 3 fails the check and returns an empty list, while total still
            // reports 25.
            int count = allData.Count();
            if (count > ((pageIndex) * (pageSize)))
            {
                list = allData.Skip((pageIndex) * (pageSize))
                            .Take((pageSize))
                            .ToList();
            }

            // The anonymous result carries the page rows, the total of matching rows and the
            // pageSize echoed back for the caller's page math.
            var obj = new
            {
                list = list,
                total = count,
                pageSize = pageSize
            };
            return obj;
        }

        /// <summary>
        /// Uses the same filter and ordering as GetListByPage but returns every row, so total
        /// equals the list length.
        /// </summary>
        public object GetAll(Guid? pk_protocol = null)
        {
            List<KR_PROTOCOL_TEMPLATE> list = new List<KR_PROTOCOL_TEMPLATE>();
            IQueryable<KR_PROTOCOL_TEMPLATE> allData = null;
            if (pk_protocol.HasValue)
            {
                allData = db.KR_PROTOCOL_TEMPLATE
                    .Where(row => row.DR == false && row.PK_PROTOCOL == pk_protocol)
                    .OrderByDescending(row => row.SINPUTTIME);
            }
            else
            {
                allData = db.KR_PROTOCOL_TEMPLATE
                    .Where(row => row.DR == false)
                    .OrderBy(row => row.SINPUTTIME);
            }

            int count = allData.Count();
            list = allData.ToList();
            var obj = new
            {
                list = list,
                total = count
            };
            return obj;
        }

        public KR_PROTOCOL_TEMPLATE GetByPK(Guid pk) {
            // Single throws when the PK is missing or the row is soft-deleted, rather than
            // returning null.
            var template = db.KR_PROTOCOL_TEMPLATE.Single(row => row.PK == pk && row.DR == false);
            return template;
        }

        public KR_PROTOCOL_TEMPLATE Save(KR_PROTOCOL_TEMPLATE template)
        {
            // A PK not yet in the table means insert; only the insert path also requires a channel
            // type.
            KR_PROTOCOL_TEMPLATE t = db.KR_PROTOCOL_TEMPLATE.SingleOrDefault(row => row.PK == template.PK);
            if (t == null)
            {
                if (template.PK_PROTOCOL == Guid.Empty)
                {
                    throw new Exception("协议模板的协议PK不能为空");
                }
                if (template.SCHANNELTYPE == null)
                {
                    throw new Exception("协议模板的类型不能为空");
                }
                // Name and code must each be unique among undeleted templates; any conflict throws
                // before anything is added.
                int sameCount = db.KR_PROTOCOL_TEMPLATE.Where(row => row.SNAME == template.SNAME && row.DR == false).Count();
                if (sameCount > 0)
                {
                    throw new Exception("协议模板名称不能重复");
                }

                sameCount = db.KR_PROTOCOL_TEMPLATE.Where(row => row.SCODE == template.SCODE && row.PK != template.PK && row.DR == false).Count();
                if (sameCount > 0)
                {
                    throw new Exception("协议模板编码不能重复");
                }

                db.KR_PROTOCOL_TEMPLATE.Add(template);
                t = template;
            }
            else
            {
                if (template.PK_PROTOCOL == Guid.Empty)
                {
                    throw new Exception("协议模板的协议PK不能为空");
                }

                // Updates check uniqueness against other rows only, so saving a template with its
                // own unchanged name or code passes.
                int sameCount = db.KR_PROTOCOL_TEMPLATE.Where(row => row.SNAME == template.SNAME && row.PK != template.PK && row.DR == false).Count();
                if (sameCount > 0)
                {
                    throw new Exception("协议模板名称不能重复");
                }

                sameCount = db.KR_PROTOCOL_TEMPLATE.Where(row => row.SCODE == template.SCODE && row.PK != template.PK && row.DR == false).Count();
                if (sameCount > 0)
                {
                    throw new Exception("协议模板编码不能重复");
                }

                // The config row shares the template's PK. Without one, protocol and channel type
                // may still change; once a configuration exists they are kept, so its entries,
                // filtered by channel type in GetTemplateConfig, keep matching.
                KR_PROTOCOL_CONFIG config = db.KR_PROTOCOL_CONFIG.SingleOrDefault(row => row.PK == template.PK && row.DR == false);
                if (config == null)
                {
                    t.PK_PROTOCOL = template.PK_PROTOCOL;
                    t.SCHANNELTYPE = template.SCHANNELTYPE;
                    t.SNAME = template.SNAME;
                    t.SCODE = template.SCODE;
                    t.SCONFIGNAME = template.SCONFIGNAME;
                    t.SDLLFILE = template.SDLLFILE;
                    t.SCONFIGNAME = template.SCONFIGNAME;
                    t.SMEMO = template.SMEMO;
                    t.SLASTTIME = DateTime.Now;
                    t.SLASTUSER = "admin";
                }
                else
                {
                    t.SNAME = template.SNAME;
                    t.SCODE = template.SCODE;
                    t.SCONFIGNAME = template.SCONFIGNAME;
                    t.SDLLFILE = template.SDLLFILE;
                    t.SCONFIGNAME = template.SCONFIGNAME;
                    t.SMEMO = template.SMEMO;
                    t.SLASTTIME = DateTime.Now;
                    t.SLASTUSER = "admin";
                }
            }
            int i = db.SaveChanges();
            return t;
        }

        public int Delete(Guid[] pk)
        {
            // Soft-deletes every template whose PK is in the array; unknown PKs are ignored, and
            // the return is the number of rows SaveChanges wrote, 0 for an empty array.
            var templates = db.KR_PROTOCOL_TEMPLATE.Where(row => pk.Contains(row.PK)).ToList();
            foreach (var item in templates)
            {
                item.DR = true;
                item.SLASTTIME = DateTime.Now;
                item.SLASTUSER = "admin";
            }
            int i = db.SaveChanges();
            return i;
        }

        public KR_PROTOCOL_CONFIG GetConfig(Guid pk)
        {
            // Returns null when the template has no stored configuration or that row is deleted.
            KR_PROTOCOL_CONFIG config = db.KR_PROTOCOL_CONFIG.SingleOrDefault(row => row.PK == pk && row.DR == false);
            return config;
        }

        public List<ConfigModel> GetTemplateConfig(Guid pk)
        {
            List<ConfigModel> lstcfg = new List<ConfigModel>();
            List<ConfigModel> confignow = new List<ConfigModel>();
            // Both rows are found by the same PK.
            KR_PROTOCOL_CONFIG config = db.KR_PROTOCOL_CONFIG.SingleOrDefault(row => row.PK == pk && row.DR == false);
            KR_PROTOCOL_TEMPLATE template = db.KR_PROTOCOL_TEMPLATE.SingleOrDefault(row => row.PK == pk && row.DR == false);
            if (config != null)
            {
                confignow = JsonConvert.DeserializeObject<List<ConfigModel>>(config.SCONFIG);
                confignow = confignow.FindAll(row=>row.ChannelType== template.SCHANNELTYPE);
            }

            // Stored entries are used only if at least one matches the template's current channel
            // type; then the full stored list is reloaded, other groups included, and trimmed by
            // the final filter.
            if (confignow != null && confignow.Count() > 0)
            {
                lstcfg = JsonConvert.DeserializeObject<List<ConfigModel>>(config.SCONFIG);
            }
            else
            {
                // Otherwise entries are built from "<SDLLFILE>.Config.dll" in the protocol folder
                // under AssemblyPath; Single throws if the template's protocol is missing or
                // deleted.
                KR_PROTOCOL protocol = db.KR_PROTOCOL.Single(row => row.PK == template.PK_PROTOCOL && row.DR == false);
                var cldllfile = protocol.SDLLFILE + ".Config.dll";
                Assembly cldll = null;

                var protocolDir = Path.Combine(AssemblyPath, "protocol");
                // The DLL is loaded only if its path resolves inside that folder; otherwise cldll
                // stays null and the list stays empty.
                if (IsInsideFolder(protocolDir, cldllfile))
                {
                    cldll = AssemblyFactory.GetAssembly(cldllfile, protocolDir, false);
                }

                if (cldll != null)
                {
                    var ctypes = cldll.GetTypes();

                    foreach (Type ctype in ctypes)
                    {
                        var clt = ctype.GetTypeInfo();
                        // Only types deriving from Channel contribute; several such types fill one
                        // list, and InitConfigModel skips property and group pairs already
                        // present.
                        if (clt.IsSubclassOf(typeof(Ixvino.IMR.Protocol.Channel)))
                        {
                            InitConfigModel(ctype, lstcfg);
                        }
                    }
                }

            }
            // Keeps the fixed "协议" group plus entries of the template's channel type, e.g. stored
            // groups 协议, A and B with channel type A yield the 协议 and A entries.
            if (lstcfg == null) lstcfg = new List<ConfigModel>();
            else lstcfg = lstcfg.FindAll(row => row.ChannelType == "协议" || row.ChannelType == template.SCHANNELTYPE);
            return lstcfg;
        }

        public KR_PROTOCOL_CONFIG SaveTemplateConfig(Guid templatePk,List<ConfigModel> channelconfig, List<ConfigModel> protocolconfig)
        {
            List<ConfigModel> lstcfg = new List<ConfigModel>();

            // Channel entries come first, then protocol entries; Union drops entries that compare
            // equal and throws if either list is null.
            lstcfg = channelconfig.Union(protocolconfig).ToList();

            // Keyed by the template PK, so each template has at most one config row, created here
            // on first save and overwritten with the whole list afterwards.
            KR_PROTOCOL_CONFIG config = db.KR_PROTOCOL_CONFIG.SingleOrDefault(row => row.PK == templatePk && row.DR == false);
            if (config == null)
            {
                KR_PROTOCOL_CONFIG c = new KR_PROTOCOL_CONFIG();
                c.PK = templatePk;
                c.SCONFIG = JsonConvert.SerializeObject(lstcfg);
                c.SINPUTUSER = "admin";
                c.SINPUTTIME = DateTime.Now;
                db.KR_PROTOCOL_CONFIG.Add(c);
                config = c;
            }
            else
            {
                config.SCONFIG = JsonConvert.SerializeObject(lstcfg);
                config.SLASTUSER = "admin";
                config.SLASTTIME = DateTime.Now;
            }


            int i = db.SaveChanges();
            return config;
        }

        public bool BatchSaveChannel(Guid upperEntityPk, Guid templatePk, List<ChannelWithConfig> channelWithConfigList, Guid? folderPk=null)
        {
            // Both rows are required; a missing template or configuration throws before any
            // channel is added.
            KR_PROTOCOL_TEMPLATE template = db.KR_PROTOCOL_TEMPLATE.SingleOrDefault(row => row.PK == templatePk && row.DR == false);
            KR_PROTOCOL_CONFIG protocolConfig = db.KR_PROTOCOL_CONFIG.SingleOrDefault(row => row.PK == templatePk && row.DR == false);
            if (template == null)
            {
                throw new Exception("未找到用于批量生成通道的协议模板");
            }
            if (protocolConfig == null || template == null)
            {
                throw new Exception("未找到用于批量生成通道的协议模板配置");
            }

            foreach (ChannelWithConfig item in channelWithConfigList)
            {
                KR_PROTOCOL_CONFIG c = new KR_PROTOCOL_CONFIG();
                c.PK = item.channel.PK;
                // Deserialized afresh for each channel so one channel's overrides never leak into
                // the next.
                List<ConfigModel> configmodels = JsonConvert.DeserializeObject<List<ConfigModel>>(protocolConfig.SCONFIG);
                
                foreach (ConfigModel model in item.config)
                {
                    // Entries are matched by PropertyName alone: a match takes the submitted
                    // Value, and an unknown property is appended as given.
                    var cnfg = configmodels.Find(row => row.PropertyName == model.PropertyName);
                    if (cnfg == null)
                    {
                        configmodels.Add(model);
                        continue;
                    }
                    cnfg.Value = model.Value;
                }
                
                c.SCONFIG = JsonConvert.SerializeObject(configmodels);
                c.SINPUTUSER = LoginUser.User.SLOGINNAME;
                c.SINPUTTIME = DateTime.Now;

                // Each channel takes protocol and channel type from the template and is placed
                // under the given upper entity and optional folder; its config row uses the
                // channel's own PK.
                item.channel.PK_PROTOCOL = template.PK_PROTOCOL;
                item.channel.PK_UPPER_ENTITY = upperEntityPk;
                item.channel.PK_FOLDER = folderPk;
                item.channel.SCHANNELTYPE = template.SCHANNELTYPE;
                item.channel.SINPUTUSER = LoginUser.User.SLOGINNAME;
                item.channel.SINPUTTIME = DateTime.Now;
                db.KR_CHANNEL.Add(item.channel);
                db.KR_PROTOCOL_CONFIG.Add(c);
            }
            // One SaveChanges commits all channels and configs together; the method returns true
            // whenever no exception is thrown.
            db.SaveChanges();
            return true;
        }

        private static bool IsInsideFolder(string folder, string fileName)
        {
            // Appending a separator keeps a sibling such as "protocolX" from passing the prefix
            // test, and GetFullPath resolves ".." first, so "../a.Config.dll" under /app/protocol
            // becomes /app/a.Config.dll and is rejected. The comparison ignores case.
            string baseDir = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(folder, fileName));
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        private void InitConfigModel(Type t, List<ConfigModel> lstcfg)
        {
            var typeinfo = t.GetTypeInfo();
            // Base types are walked first, so inherited properties appear before the type's own;
            // GetProperties also returns inherited public ones, and the Exists check keeps each
            // property name once per group.
            if (typeinfo.BaseType != null) InitConfigModel(typeinfo.BaseType, lstcfg);
            PropertyInfo[] pis = t.GetProperties();
            foreach (PropertyInfo pi in pis)
            {
                // Only properties carrying ConfigAttribute directly are taken; its Group becomes
                // the entry's ChannelType and its Label the display text.
                ConfigAttribute ca = pi.GetCustomAttribute<ConfigAttribute>(false);
                if (ca != null && lstcfg.Exists(row => row.PropertyName == pi.Name && row.ChannelType == ca.Group.ToString()) == false)
                {
                    ConfigModel cg = new ConfigModel();
                    cg.Label = ca.Label;
                    cg.PropertyName = pi.Name;
                    cg.ValueType = pi.PropertyType.FullName;
                    cg.ChannelType = ca.Group.ToString();
                    // Enum properties get one select item per member, with the name as text and
                    // the integer as value, e.g. member B = 2 gives Text B, Value 2.
                    if (pi.PropertyType.GetTypeInfo().IsEnum)
                    {
                        cg.SelectItems = new List<ConfigModel.SelectItem>();
                        foreach (int item in Enum.GetValues(pi.PropertyType))
                        {
                            var name = Enum.GetName(pi.PropertyType, item);

                            var selectItem = new ConfigModel.SelectItem();
                            selectItem.Text = name;
                            selectItem.Value = item.ToString();
                            cg.SelectItems.Add(selectItem);
                        }
                    }
                    lstcfg.Add(cg);
                }
            }
        }

    }
}
