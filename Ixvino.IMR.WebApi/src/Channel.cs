/*
 * Manages channel records and their protocol configuration through the shared db context and
 * LoginUser from BaseApi, and marks removed rows with the DR flag instead of deleting them. A
 * channel's settings are kept as one JSON list of ConfigModel in a KR_PROTOCOL_CONFIG row that
 * shares the channel's PK. GetProtocolConfig either reads that list or builds a default list by
 * reflecting over the protocol's config assembly. Save writes the edited list back under the same
 * PK. CommonMethod adds a password hash and a spelling-initials helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Ixvino.IMR.Model;
using Ixvino.IMR.Protocol;
using Newtonsoft.Json;
using System.Security.Cryptography;

namespace Ixvino.IMR.WebApi
{
    public class Channel : BaseApi
    {
        public List<KR_CHANNEL> GetChannelByProtocol(Guid pk_entity, Guid pk_protocol)
        {
            List<KR_CHANNEL> list = db.KR_CHANNEL
                .Where(row => row.PK_PROTOCOL == pk_protocol && row.PK_UPPER_ENTITY == pk_entity && row.DR == false)
                .ToList();
            return list;
        }
        public List<KR_CHANNEL> GetChannelByUpperEntity(Guid pk_entity)
        {
            List<KR_CHANNEL> list = db.KR_CHANNEL
                .Where(row => row.PK_UPPER_ENTITY == pk_entity && row.DR == false)
                .ToList();
            return list;
        }
        /// <summary>
        /// Single throws when no live row matches. The protocol lookup ignores DR, so a channel
        /// still loads after its protocol is flagged deleted.
        /// </summary>
        public KR_CHANNEL GetByPK(Guid pk)
        {
            KR_CHANNEL model = db.KR_CHANNEL
                .Single(row => row.PK == pk && row.DR == false);
            model.Protocol = db.KR_PROTOCOL
                .Single(row => row.PK == model.PK_PROTOCOL);
            return model;
        }
        /// <summary>
        /// Only stamps the creation time and user on a new unsaved object; Save is what adds it to
        /// the db.
        /// </summary>
        public KR_CHANNEL GetNew()
        {
            KR_CHANNEL channel = new KR_CHANNEL();
            channel.SINPUTTIME = DateTime.Now;
            channel.SINPUTUSER = LoginUser.User.SLOGINNAME;
            return channel;
        }
        public List<KR_PROTOCOL> GetProtocols()
        {
            // Returns the protocols shared by all companies (null PK_COMPANY) plus those owned by
            // the login company, sorted by name.
            List<KR_PROTOCOL> list = db.KR_PROTOCOL
                .Where(row => row.DR == false && (row.PK_COMPANY == null || row.PK_COMPANY == LoginUser.Company.PK))
                .OrderBy(row => row.SPROTOCOLNAME)
                .ToList();
            return list;
        }
        public List<KR_PROTOCOL> GetProtocolsByAdmin()
        {
            // Returns only the shared protocols that have no owning company.
            List<KR_PROTOCOL> list = db.KR_PROTOCOL
                .Where(row => row.DR == false && row.PK_COMPANY == null)
                .OrderBy(row => row.SPROTOCOLNAME)
                .ToList();
            return list;
        }

        /// <summary>
        /// PK is the channel key, which is also the KR_PROTOCOL_CONFIG key. PK_PROTOCOL is used
        /// only when nothing is saved for SCHANNELTYPE.
        /// </summary>
        public List<ConfigModel> GetProtocolConfig(Guid PK, Guid PK_PROTOCOL, string SCHANNELTYPE)
        {
            List<ConfigModel> lstConfig = new List<ConfigModel>();

            KR_PROTOCOL_CONFIG config = db.KR_PROTOCOL_CONFIG
                .SingleOrDefault(row => row.PK == PK && row.DR == false);
            List<ConfigModel> savedConfig = new List<ConfigModel>();
            if (config != null)
            {
                savedConfig = JsonConvert.DeserializeObject<List<ConfigModel>>(config.SCONFIG);
                // This filtered copy only decides whether saved values exist for this channel
                // type.
                savedConfig = savedConfig.FindAll(row => row.ChannelType == SCHANNELTYPE);
            }
            if (savedConfig != null && savedConfig.Count() > 0)
            {
                // The full stored list is reloaded here, so the filter further down decides which
                // groups are returned.
                lstConfig = JsonConvert.DeserializeObject<List<ConfigModel>>(config.SCONFIG);
            }
            else
            {
                KR_PROTOCOL protocol = db.KR_PROTOCOL
                    .Single(row => row.PK == PK_PROTOCOL && row.DR == false);
                string fileName = protocol.SDLLFILE + ".Config.dll";
                Assembly assembly = null;
                // Loads "<SDLLFILE>.Config.dll" from the protocol folder under AssemblyPath. A
                // null assembly leaves the list empty.
                assembly = AssemblyFactory.GetAssembly(fileName, System.IO.Path.Combine(AssemblyPath, "protocol"), false);
                if (assembly != null)
                {
                    var types = assembly.GetTypes();
                    foreach (var type in types)
                    {
                        var info = type.GetTypeInfo();
                        // Only subclasses of the protocol Channel base type add settings. Several
                        // subclasses all add to one list, and entries they share are merged by
                        // InitConfigModel.
                        if (info.IsSubclassOf(typeof(Ixvino.IMR.Protocol.Channel)))
                        {
                            InitConfigModel(type, lstConfig);
                        }
                    }
                }
            }
            if (lstConfig == null) lstConfig = new List<ConfigModel>();
            else lstConfig = lstConfig.FindAll(row => row.ChannelType == "协议" || row.ChannelType == SCHANNELTYPE);
            return lstConfig;
        }

        /// <summary>
        /// Recurses to the base type first, so inherited settings come before a subclass's own ones
        /// in lstcfg.
        /// </summary>
        private void InitConfigModel(Type t, List<ConfigModel> lstcfg)
        {
            var info = t.GetTypeInfo();
            if (info.BaseType != null) InitConfigModel(info.BaseType, lstcfg);
            PropertyInfo[] propertys = t.GetProperties();
            foreach (var pi in propertys)
            {
                // Passing false reads only the attribute declared on this property, not one
                // inherited from an overridden property.
                ConfigAttribute ca = pi.GetCustomAttribute<ConfigAttribute>(false);
                if (ca != null)
                {
                    // GetProperties also returns inherited properties, which the recursion has
                    // already handled. This check stops the same property and group from being
                    // added twice.
                    if (!lstcfg.Exists(row => row.PropertyName == pi.Name && row.ChannelType == ca.Group.ToString()))
                    {
                        ConfigModel cm = new ConfigModel();
                        cm.Label = ca.Label;
                        cm.PropertyName = pi.Name;
                        cm.ValueType = pi.PropertyType.FullName;
                        cm.ChannelType = ca.Group.ToString();
                        if (pi.PropertyType.GetTypeInfo().IsEnum)
                        {
                            cm.SelectItems = new List<ConfigModel.SelectItem>();
                            // Each enum value is read as an int, and the option keeps its name as
                            // Text and its number as Value. For example, a member with value 2
                            // becomes the option whose Value is "2".
                            foreach (int v in Enum.GetValues(pi.PropertyType))
                            {
                                var name = Enum.GetName(pi.PropertyType, v);
                                ConfigModel.SelectItem si = new ConfigModel.SelectItem();
                                si.Text = name;
                                si.Value = v.ToString();
                                cm.SelectItems.Add(si);
                            }
                        }
                        lstcfg.Add(cm);
                    }
                }
            }
        }

        public KR_CHANNEL Save(KR_CHANNEL channel, List<ConfigModel> channelconfig, List<ConfigModel> protocolconfig)
        {
            // Union joins the two lists and drops duplicates as ConfigModel's equality decides.
            // The result becomes the whole stored JSON.
            var list = channelconfig.Union(protocolconfig).ToList();
            KR_CHANNEL model = db.KR_CHANNEL
                .SingleOrDefault(row => row.PK == channel.PK && row.DR == false);
            // No live channel has this PK, so the channel and its config are inserted with the PK
            // the caller supplied.
            if (model == null)
            {

                KR_PROTOCOL_CONFIG config = new KR_PROTOCOL_CONFIG();
                config.PK = channel.PK;
                config.SCONFIG = JsonConvert.SerializeObject(list);
                config.SINPUTUSER = LoginUser.User.SLOGINNAME;
                config.SINPUTTIME = DateTime.Now;
                db.KR_PROTOCOL_CONFIG.Add(config);

                db.KR_CHANNEL.Add(channel);
                model = channel;
            }
            else
            {
                // The config row may be missing for an existing channel, so it is created here and
                // gets the same JSON.
                KR_PROTOCOL_CONFIG config = db.KR_PROTOCOL_CONFIG
                    .SingleOrDefault(row => row.PK == model.PK && row.DR == false);
                if (config == null)
                {
                    config = new KR_PROTOCOL_CONFIG();
                    config.PK = model.PK;
                    config.SINPUTUSER = LoginUser.User.SLOGINNAME;
                    config.SINPUTTIME = DateTime.Now;
                    db.KR_PROTOCOL_CONFIG.Add(config);
                }
                else
                {
                    config.SLASTUSER = LoginUser.User.SLOGINNAME;
                    config.SLASTTIME = DateTime.Now;
                }
                config.SCONFIG = JsonConvert.SerializeObject(list);
                // Only the code, name, type and memo are copied; the protocol and owner fields of
                // the stored row stay as they were.
                model.SCHANNELCODE = channel.SCHANNELCODE;
                model.SCHANNELNAME = channel.SCHANNELNAME;
                model.SCHANNELTYPE = channel.SCHANNELTYPE;
                model.SMEMO = channel.SMEMO;
                model.SLASTTIME = DateTime.Now;
                model.SLASTUSER = LoginUser.User.SLOGINNAME;
            }
            // Both the channel and config changes are written in this single SaveChanges call.
            int i = db.SaveChanges();
            return model;
        }

        public int Delete(Guid PK)
        {
            // The lookup does not filter on DR, so an already deleted channel can be flagged
            // again. It throws if the PK is unknown.
            KR_CHANNEL model = db.KR_CHANNEL
                .Single(row => row.PK == PK);
            model.DR = true;
            model.SLASTTIME = DateTime.Now;
            model.SLASTUSER = LoginUser.User.SLOGINNAME;

            List<KR_FOLDER> folders = db.KR_FOLDER
                .Where(row => row.PK_CHANNEL == PK && row.DR == false).ToList();
            foreach (var f in folders)
            {
                f.DR = true;
                f.SLASTTIME = DateTime.Now;
                f.SLASTUSER = LoginUser.User.SLOGINNAME;
            }

            // Device keys are collected first so their variables can be found in a single query.
            List<KR_DEVICE> devices = db.KR_DEVICE
                .Where(row => row.PK_CHANNEL == PK && row.DR == false).ToList();
            List<Guid?> pkdevices = new List<Guid?>();
            foreach (var d in devices)
            {
                pkdevices.Add(d.PK);
                d.DR = true;
                d.SLASTTIME = DateTime.Now;
                d.SLASTUSER = LoginUser.User.SLOGINNAME;
            }

            // The null check keeps unattached variables out of the Guid? comparison.
            List<KR_VARIABLE> variables = db.KR_VARIABLE
                .Where(row => pkdevices.Contains(row.PK_DEVICE) && row.PK_DEVICE != null && row.DR == false).ToList();
            foreach (var v in variables)
            {
                v.DR = true;
                v.SLASTTIME = DateTime.Now;
                v.SLASTUSER = LoginUser.User.SLOGINNAME;
            }
            // Returns the number of rows SaveChanges changed: the channel plus every folder,
            // device and variable flagged.
            int count = db.SaveChanges();
            return count;
        }
    }

    public class CommonMethod
    {
        /// <summary>
        /// Hashes the UTF-16 bytes of the text and returns the 16 bytes as uppercase hex pairs
        /// joined by hyphens, for example "0A-1B-...".
        /// </summary>
        public static string GetPasswordMD5(string spassword)
        {
            MD5 md5 = MD5.Create();
            byte[] b = md5.ComputeHash(System.Text.Encoding.Unicode.GetBytes(spassword));
            string result = BitConverter.ToString(b);
            return result;
        }
        /// <summary>
        /// 名称的拼音首字母（GB2312一级汉字按拼音排序，字母和数字保留）
        /// </summary>
        /// <param name="stext"></param>
        /// <returns></returns>
        public static string GetSpell(string stext)
        {
            // Registers the code page provider so that GB2312 can be resolved.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            System.Text.Encoding gb2312 = System.Text.Encoding.GetEncoding("GB2312");
            int[] starts = { 0xB0A1, 0xB0C5, 0xB2C1, 0xB4EE, 0xB6EA, 0xB7A2, 0xB8C1, 0xB9FE, 0xBBF7, 0xBFA6, 0xC0AC, 0xC2E8, 0xC4C3, 0xC5B6, 0xC5BE, 0xC6DA, 0xC8BB, 0xC8F6, 0xCBFA, 0xCDDA, 0xCEF4, 0xD1B9, 0xD4D1, 0xD7FA };
            string letters = "ABCDEFGHJKLMNOPQRSTWXYZ";
            string spell = "";
            foreach (char c in stext ?? "")
            {
                byte[] b = gb2312.GetBytes(c.ToString());
                // Characters that encode to other than two bytes get code 0. That is below the
                // first start, so FindLastIndex returns -1 and nothing is added for them.
                int code = b.Length == 2 ? b[0] << 8 | b[1] : 0;
                // Picks the last start at or below the code, so each range runs up to the next
                // start.
                int i = Array.FindLastIndex(starts, start => start <= code);
                // ASCII letters and digits are kept as they are, with their case unchanged.
                if (c < 128 && char.IsLetterOrDigit(c))
                {
                    spell += c;
                }
                else if (i >= 0 && i < letters.Length)
                {
                    spell += letters[i];
                }
            }
            return spell;
        }
    }
}
