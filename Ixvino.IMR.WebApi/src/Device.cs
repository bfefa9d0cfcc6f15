/*
 * Serves device records for an upper entity through the inherited db context and login user:
 * listing, loading, saving and soft deleting devices. GetProtocolConfig merges a device's saved
 * protocol settings, stored as JSON under the device's own PK, with settings found by reflection
 * on a protocol configuration assembly. InitConfigModel walks a type's base chain and adds one
 * ConfigModel per property carrying ConfigAttribute. Save writes that merged list back as JSON
 * alongside the device, and Delete marks a device and its folders and variables as removed.
 */
using Ixvino.IMR.Helper;
using Ixvino.IMR.Model;
using Ixvino.IMR.WebApi;
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.Reflection;
using Ixvino.IMR.Protocol;

namespace Ixvino.IMR.WebApi
{
    public class Device:BaseApi
    {
        /// <summary>
        /// Returns the upper entity's live devices that own at least one live variable flagged for
        /// archiving with an archive period set.
        /// </summary>
        public List<KR_DEVICE> GetDevicesWithArchiveVar(Guid upperEntityPK)
        {
            IQueryable<KR_DEVICE> devices = this.db.KR_DEVICE.Where(row => row.PK_UPPER_ENTITY == upperEntityPK && !row.DR);
            List<KR_DEVICE> lstresult = new List<KR_DEVICE>();
            foreach(KR_DEVICE device in devices)
            {
                // Runs one count query per device, so a device with three qualifying variables
                // gives 3 and is kept, while 0 drops it.
                int iarchive = this.db.KR_VARIABLE.Where(row => row.DR == false && row.PK_DEVICE == device.PK && row.BISARCHIVE == true && row.IARCHIVEPERIOD_VALUE != null).Count();
                if (iarchive > 0)
                {
                    lstresult.Add(device);
                }
            }
            return lstresult;
        }

        /// <summary>
        /// 根据公司ID获取设备临时表的数据
        /// </summary>
        /// <param name="companyId"></param>
        /// <returns></returns>
        public object GetDeviceTempByCompanyId(Guid companyId)
        {
            // The result is wrapped in an anonymous object whose single member is named companys.
            List<KR_DEVICE_TEMP> companys = this.db.KR_DEVICE_TEMP.Where(row => row.PK_COMPANY == companyId && !row.DR).ToList();
            return new { companys = companys };
        }

        //根据pk获取设备模型
        public KR_DEVICE GetByPK(Guid pk)
        {
            // Single throws when no live device has this PK, so deleted or unknown devices raise
            // instead of returning null.
            KR_DEVICE device = this.db.KR_DEVICE.Single(row => row.PK == pk && !row.DR);
            return device;
        }

        /// <summary>
        /// Builds an unsaved device stamped with the current time and the login name; nothing is
        /// added to the context here.
        /// </summary>
        public KR_DEVICE GetNew()
        {
            KR_DEVICE device = new KR_DEVICE();
            device.SINPUTTIME = DateTime.Now;
            device.SINPUTUSER = this.LoginUser.User.SLOGINNAME;
            return device;
        }

        public List<KR_DEVICE> GetAllDevice(Guid pk_upper_entity)
        {
            // Returns only live devices, sorted by device code.
            return this.db.KR_DEVICE.Where(row => row.DR == false && row.PK_UPPER_ENTITY == pk_upper_entity).OrderBy(row => row.SDEVICECODE).ToList();
        }

        /// <summary>
        /// 获取协议参数的默认配置
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public List<ConfigModel> GetProtocolConfig(KR_DEVICE device)
        {
            List<ConfigModel> lstconfig = new List<ConfigModel>();
            // The config row shares the device's PK, matching how Save creates it.
            KR_PROTOCOL_CONFIG config = this.db.KR_PROTOCOL_CONFIG.SingleOrDefault(row => row.PK == device.PK && !row.DR);
            if (config != null)
            {
                // Saved values come first, so reflection below only adds properties missing from
                // this list and keeps the stored entries.
                lstconfig = JsonConvert.DeserializeObject<List<ConfigModel>>(config.SCONFIG);
            }
            KR_CHANNEL channel = this.db.KR_CHANNEL.Single(row => row.PK == device.PK_CHANNEL && !row.DR);
            KR_PROTOCOL protocol = this.db.KR_PROTOCOL.Single(row => row.PK == channel.PK_PROTOCOL && !row.DR);

            // The configuration assembly name is the protocol's SDLLFILE with .Config.dll
            // appended, looked up in the protocol folder under AssemblyPath.
            string sprotocolclientfile = protocol.SDLLFILE + ".Config.dll";
            Assembly assemblyclient = null;
            assemblyclient = AssemblyFactory.GetAssembly(sprotocolclientfile, System.IO.Path.Combine(this.AssemblyPath, "protocol"), false);

            if (assemblyclient != null)
            {
                Type[] types = assemblyclient.GetTypes();//查找类型声明
                foreach (Type t in types)
                {
                    TypeInfo tinfo = t.GetTypeInfo();
                    // Only types deriving from the protocol Device base class contribute settings.
                    if (tinfo.IsSubclassOf(typeof(Ixvino.IMR.Protocol.Device)))
                    {
                        InitConfigModel(t, lstconfig);
                    }
                }
            }
            // Keeps just entries whose ChannelType equals the fixed protocol group name, so
            // settings from other groups are dropped from the result.
            if (lstconfig == null) lstconfig = new List<ConfigModel>();
            else lstconfig = lstconfig.FindAll(row => row.ChannelType == "协议");
            return lstconfig;
        }

        /// <summary>
        /// Recurses to the base type first so base-class settings are added before derived ones.
        /// </summary>
        private void InitConfigModel(Type t, List<ConfigModel> lstcfg)
        {
            TypeInfo tinfo = t.GetTypeInfo();
            // GetProperties also returns inherited public properties, so the name check below
            // stops the same property being added twice across the recursion.
            if (tinfo.BaseType != null) this.InitConfigModel(tinfo.BaseType, lstcfg);

            PropertyInfo[] properties = t.GetProperties();
            foreach (PropertyInfo pi in properties)
            {
                ConfigAttribute attQuery = (ConfigAttribute)pi.GetCustomAttribute(typeof(ConfigAttribute), false);
                // A new entry is created only when the property has ConfigAttribute and its name
                // is not yet in the list.
                if (attQuery != null && !lstcfg.Exists(row => row.PropertyName == pi.Name))
                {
                    ConfigModel cfg = new ConfigModel();
                    cfg.Label = attQuery.Label;
                    cfg.PropertyName = pi.Name;
                    cfg.ValueType = pi.PropertyType.FullName;
                    cfg.ChannelType = attQuery.Group.ToString();
                    // For enum properties, one select item per value is built, with the member
                    // name as Text and its integer as Value.
                    if (pi.PropertyType.GetTypeInfo().IsEnum)
                    {
                        cfg.SelectItems = new List<ConfigModel.SelectItem>();
                        foreach (int i in Enum.GetValues(pi.PropertyType))
                        {
                            string name = Enum.GetName(pi.PropertyType, i);
                            ConfigModel.SelectItem si = new ConfigModel.SelectItem();
                            si.Text = name;
                            si.Value = i.ToString();
                            cfg.SelectItems.Add(si);
                        }
                    }
                    lstcfg.Add(cfg);
                }
                else
                {
                    // Properties already listed, such as ones loaded from saved JSON, get their
                    // enum choices rebuilt so stale stored options are replaced.
                    ConfigModel cfg = lstcfg.Find(row => row.PropertyName == pi.Name);
                    if (cfg != null)
                    {
                        if (pi.PropertyType.GetTypeInfo().IsEnum)
                        {
                            cfg.SelectItems = new List<ConfigModel.SelectItem>();
                            foreach (int i in Enum.GetValues(pi.PropertyType))
                            {
                                string name = Enum.GetName(pi.PropertyType, i);
                                ConfigModel.SelectItem si = new ConfigModel.SelectItem();
                                si.Text = name;
                                si.Value = i.ToString();
                                cfg.SelectItems.Add(si);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 保存设备参数及协议配置参数
        /// </summary>
        /// <param name="device"></param>
        /// <param name="protocolconfig"></param>
        /// <returns></returns>
        public KR_DEVICE Save(KR_DEVICE device, List<ConfigModel> protocolconfig)
        {
            List<ConfigModel> lstcfgmodel = protocolconfig;
            // A missing or soft-deleted device with this PK is treated as new.
            KR_DEVICE devicemodel = this.db.KR_DEVICE.SingleOrDefault(row => row.PK == device.PK && !row.DR);
            if (devicemodel == null)
            {
                KR_PROTOCOL_CONFIG protocolconfigmodel = new KR_PROTOCOL_CONFIG();
                // The config row is keyed by the device's PK, giving one config per device.
                protocolconfigmodel.PK = device.PK;
                protocolconfigmodel.SCONFIG = JsonConvert.SerializeObject(lstcfgmodel);
                protocolconfigmodel.SINPUTUSER = this.LoginUser.User.SLOGINNAME;
                protocolconfigmodel.SINPUTTIME = DateTime.Now;
                this.db.KR_PROTOCOL_CONFIG.Add(protocolconfigmodel);

                // The caller's device object is added as is, so all its fields are inserted.
                this.db.KR_DEVICE.Add(device);
                devicemodel = device;
            }
            else
            {
                // An existing device may still lack a config row, so one is created here if
                // needed.
                KR_PROTOCOL_CONFIG protocolconfigmodel = this.db.KR_PROTOCOL_CONFIG.SingleOrDefault(row => row.PK == devicemodel.PK && !row.DR);
                if (protocolconfigmodel == null)
                {
                    protocolconfigmodel = new KR_PROTOCOL_CONFIG();
                    protocolconfigmodel.PK = devicemodel.PK;
                    protocolconfigmodel.SINPUTUSER = this.LoginUser.User.SLOGINNAME;
                    protocolconfigmodel.SINPUTTIME = DateTime.Now;
                    this.db.KR_PROTOCOL_CONFIG.Add(protocolconfigmodel);
                }
                else
                {
                    protocolconfigmodel.SLASTUSER = LoginUser.User.SLOGINNAME;
                    protocolconfigmodel.SLASTTIME = DateTime.Now;
                }
                // The whole setting list is replaced by the serialized input on every save.
                protocolconfigmodel.SCONFIG = JsonConvert.SerializeObject(lstcfgmodel);

                // Only code, name and memo are copied onto an existing device; other incoming
                // fields are ignored.
                devicemodel.SDEVICECODE = device.SDEVICECODE;
                devicemodel.SDEVICENAME = device.SDEVICENAME;
                devicemodel.SMEMO = device.SMEMO;
                devicemodel.SLASTTIME = DateTime.Now;
                devicemodel.SLASTUSER = LoginUser.User.SLOGINNAME;
            }
            // Device and config changes are committed together in one SaveChanges call.
            int i = this.db.SaveChanges();
            return devicemodel;
        }

        /// <summary>
        /// Soft deletes each device by setting DR, then does the same for its live folders and
        /// variables, and returns the number of rows SaveChanges wrote.
        /// </summary>
        public int Delete(Guid[] PK)
        {
            foreach (Guid item in PK)
            {
                // This lookup does not filter on DR, so an already deleted device is marked again,
                // while an unknown PK makes Single throw before anything is saved.
                KR_DEVICE model = this.db.KR_DEVICE.Single(row => row.PK == item);
                model.DR = true;
                model.SLASTTIME = DateTime.Now;
                model.SLASTUSER = this.LoginUser.User.SLOGINNAME;

                //文件夹
                List<KR_FOLDER> lstFolder = this.db.KR_FOLDER.Where(row => row.PK_DEVICE== item && !row.DR).ToList();
                foreach (KR_FOLDER folder in lstFolder)
                {
                    folder.DR = true;
                    folder.SLASTTIME = DateTime.Now;
                    folder.SLASTUSER = this.LoginUser.User.SLOGINNAME;
                }

                //位号
                List<KR_VARIABLE> lstVar = this.db.KR_VARIABLE.Where(row => row.PK_DEVICE != null && row.PK_DEVICE == item && !row.DR).ToList();
                foreach (KR_VARIABLE variable in lstVar)
                {
                    variable.DR = true;
                    variable.SLASTTIME = DateTime.Now;
                    variable.SLASTUSER = this.LoginUser.User.SLOGINNAME;
                }
            }
            // All marks for every PK are committed at once, so an exception from any earlier
            // lookup leaves nothing saved.
            int i = this.db.SaveChanges();
            return i;
        }
    }
}
