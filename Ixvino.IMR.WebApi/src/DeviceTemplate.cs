/*
 * Serves device templates: it queries them, creates and updates them, soft-deletes templates and
 * their variables, reads and writes each template's protocol configuration, and mass-creates
 * devices and variables from a template. Rows are never removed; setting DR to true hides them,
 * and every read filters on DR == false. A KR_PROTOCOL_CONFIG row uses the same PK as the template
 * or device it configures. GetTemplateConfig falls back to reflecting over a protocol's config
 * assembly when nothing is saved, and SaveTemplateConfig stores the list. SaveBatchByTemplate
 * needs that saved list and copies it into each new device. Each write method commits once, at its
 * end, through SaveChanges.
 */
using Ixvino.IMR.Helper;
using Ixvino.IMR.Model;
using Ixvino.IMR.Protocol;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Ixvino.IMR.WebApi
{
    /// <summary>
    /// Every method works on the inherited db context. A method's changes are written together by
    /// its single SaveChanges call, so a throw before that point leaves nothing saved.
    /// </summary>
    public class DeviceTemplate:BaseApi
    {
        /// <summary>
        /// 根据协议PK获取这个协议下的设备模板
      	/// </summary>
        public List<KR_DEVICE_TEMP> GetDeviceTemplateByProtocol(Guid pk_protocol)
        {
            // Returns an empty list, not null, when the protocol has no live templates.
            List<KR_DEVICE_TEMP> templates = db.KR_DEVICE_TEMP.Where(row => row.PK_PROTOCOL == pk_protocol && row.DR == false).ToList();
            return templates;
        }

        /// <summary>
        /// 分页查找设备模板(.net写法)
        /// </summary>
        public object GetListByPage(int pageIndex = 0, int pageSize = 10, Guid? pk_protocol = null)
        {
            List<KR_DEVICE_TEMP> templates = new List<KR_DEVICE_TEMP>();
            IQueryable<KR_DEVICE_TEMP> expression = null;
            // With a protocol filter the newest templates come first; without one the order is
            // oldest first by SINPUTTIME.
            if (pk_protocol.HasValue)
            {
                expression = from row in db.KR_DEVICE_TEMP
                             where row.DR == false && row.PK_PROTOCOL == pk_protocol
                             orderby row.SINPUTTIME descending
                             select row;
            }
            else
            {
                expression = from row in db.KR_DEVICE_TEMP
                             where row.DR == false
                             orderby row.SINPUTTIME
                             select row;
            }

            // The total is counted before paging, so the caller can work out the page count even
            // when the requested page is empty.
            int count = expression.Count();
            // pageIndex is zero-based. With pageSize 10 and count 25, pageIndex 2 skips 20 and
            // returns 5 rows; pageIndex 3 gives 30, which is not below 25, so the list stays empty
            // while count is still 25.
            if (count > pageIndex * pageSize)
            {
                templates = expression.Skip(pageIndex * pageSize).Take(pageSize).ToList();
            }


            // The anonymous object is the response shape: the page, the unfiltered total and the
            // page size that was used.
            return new
            {
                list = templates,
                count = count,
                pageSize = pageSize
            };
        }

        /// <summary>
        /// 获取设备模板下所有变量
        /// </summary>
        public object GetAllVariable(Guid? pk_deviceTemplate)
        {
            List<KR_DEVICE_TEMP_VARIABLE> variables = new List<KR_DEVICE_TEMP_VARIABLE>();
            IQueryable<KR_DEVICE_TEMP_VARIABLE> expression = null;
            // A null template PK returns the live variables of all templates, oldest first, not an
            // empty result.
            if (pk_deviceTemplate.HasValue)
            {
                expression = from row in db.KR_DEVICE_TEMP_VARIABLE
                             where row.DR == false && row.PK_DEVICE_TEMP == pk_deviceTemplate
                             orderby row.SINPUTTIME descending
                             select row;
            }
            else
            {
                expression = from row in db.KR_DEVICE_TEMP_VARIABLE
                             where row.DR == false
                             orderby row.SINPUTTIME
                             select row;
            }

            // Count and ToList each run the query, so the list is fetched without paging and count
            // matches its length unless rows change between the two calls.
            var count = expression.Count();
            variables = expression.ToList();

            return new
            {
                list = variables,
                count = count,
            };
        }

        /// <summary>
        /// 获取所有设备模板(.net写法)
        /// </summary>
        public object GetAll(Guid? pk_protocol = null)
        {
            List<KR_DEVICE_TEMP> templates = new List<KR_DEVICE_TEMP>();
            IQueryable<KR_DEVICE_TEMP> expression = null;
            if (pk_protocol.HasValue)
            {
                expression = from row in db.KR_DEVICE_TEMP
                             where row.DR == false && row.PK_PROTOCOL == pk_protocol
                             orderby row.SINPUTTIME descending
                             select row;
            }
            else
            {
                expression = from row in db.KR_DEVICE_TEMP
                             where row.DR == false
                             orderby row.SINPUTTIME
                             select row;
            }

            // Same filtering and ordering as GetListByPage, but every matching row is returned in
            // one list.
            int count = expression.Count();
            templates = expression.ToList();

            return new
            {
                list = templates,
                count = count,
            };
        }

        /// <summary>
        /// 获取某个公司的所有设备模板
        /// </summary>
        public object GetDeviceTempByCompanyId(Guid companyId)
        {
            // No ordering is applied, so the database decides the order of the list.
            List<KR_DEVICE_TEMP> temps = (from row in db.KR_DEVICE_TEMP
                                         where row.PK_COMPANY == companyId && row.DR == false
                                         select row).ToList();
            return new
            {
                list = temps,
            };
        }

        /// <summary>
        /// 根据pk获取设备模板
        /// </summary>
        public KR_DEVICE_TEMP GetByPK(Guid pk)
        {
            // Single throws when no live template has this PK, so callers get an exception rather
            // than null.
            KR_DEVICE_TEMP template = db.KR_DEVICE_TEMP.Single(row => row.PK == pk && row.DR == false);
            return template;
        }

        /// <summary>
        /// 保存设备模板
        /// </summary>
        public KR_DEVICE_TEMP Save(KR_DEVICE_TEMP template)
        {
            // This lookup ignores DR, so a soft-deleted row with the same PK takes the update path
            // below and stays deleted.
            var temp = db.KR_DEVICE_TEMP.SingleOrDefault(row => row.PK == template.PK);
            if (temp == null)
            {
                // A template must name its protocol on both the insert and the update path;
                // Guid.Empty counts as missing.
                if (template.PK_PROTOCOL == Guid.Empty)
                {
                    throw new Exception("设备模板的协议PK不能为空");
                }
                else
                {
                    // Names must be unique among live templates only, so a soft-deleted template's
                    // name can be reused.
                    int count = db.KR_DEVICE_TEMP.Where(row => row.STEMPNAME == template.STEMPNAME && row.DR == false).Count();
                    if (count > 0)
                    {
                        throw new Exception("设备模板名称不能重复");
                    }
                    else
                    {
                        // The incoming object itself is tracked and inserted, so the value
                        // returned is the caller's own instance.
                        template.SINPUTUSER = "admin";
                        db.KR_DEVICE_TEMP.Add(template);
                        temp = template;
                    }
                }
            }
            else
            {
                if (template.PK_PROTOCOL == Guid.Empty)
                {
                    throw new Exception("设备模板的协议PK不能为空");
                }
                else
                {
                    // The update check leaves out the template's own PK, so saving a template
                    // under its current name passes.
                    int count = db.KR_DEVICE_TEMP.Where(row => row.STEMPNAME == template.STEMPNAME && row.PK != template.PK && row.DR == false).Count();
                    if (count > 0)
                    {
                        throw new Exception("设备模板名称不能重复");
                    }
                    else
                    {
                        // A config row keyed by this template's PK means protocol settings have
                        // already been saved for it.
                        var tempConfig = db.KR_PROTOCOL_CONFIG.SingleOrDefault(row => row.PK == template.PK && row.DR == false);
                        if (tempConfig == null)
                        {
                            // With no saved config, company and protocol may still change along
                            // with the descriptive fields.
                            temp.PK_COMPANY = template.PK_COMPANY;
                            temp.PK_PROTOCOL = template.PK_PROTOCOL;
                            temp.STEMPNAME = template.STEMPNAME;
                            temp.STEMPBRAND = template.STEMPBRAND;
                            temp.STEMPTYPE = template.STEMPTYPE;
                            temp.STEMPMODEL = template.STEMPMODEL;
                            temp.SMEMO = template.SMEMO;
                            temp.SLASTTIME = DateTime.Now;
                            temp.SLASTUSER = "admin";
                        }
                        else
                        {
                            // With a saved config, PK_COMPANY and PK_PROTOCOL are left as stored
                            // and only the name, brand, type, model and memo change.
                            temp.STEMPNAME = template.STEMPNAME;
                            temp.STEMPBRAND = template.STEMPBRAND;
                            temp.STEMPTYPE = template.STEMPTYPE;
                            temp.STEMPMODEL = template.STEMPMODEL;
                            temp.SMEMO = template.SMEMO;
                            temp.SLASTTIME = DateTime.Now;
                            temp.SLASTUSER = "admin";
                        }
                    }
                }
            }
            // The save count is dropped; the tracked template is returned in both the insert and
            // the update case.
            int result = db.SaveChanges();
            return temp;
        }

        /// <summary>
        /// 保存设备模板变量
        /// </summary>
        public int SaveTemplateVariables(Guid pk_deviceTemplate,List<KR_DEVICE_TEMP_VARIABLE> variables)
        {
            int tempCount;
            // The template must exist and be live before any variable is written; otherwise
            // nothing is saved.
            tempCount = db.KR_DEVICE_TEMP.Where(row => row.PK == pk_deviceTemplate && row.DR == false).Count();
            if(tempCount == 0)
            {
                throw new Exception("设备模板PK错误");
            }
            foreach (var variable in variables)
            {
                // An incoming variable counts as new when no row, live or deleted, has its PK.
                var existing = db.KR_DEVICE_TEMP_VARIABLE.SingleOrDefault(row => row.PK == variable.PK);
                if(existing == null)
                {
                    // New rows are built field by field, so the incoming PK and the input audit
                    // fields are not copied, and the template PK argument is used in place of the
                    // variable's own.
                    var saveVariable = new KR_DEVICE_TEMP_VARIABLE();
                    saveVariable.PK_DEVICE_TEMP = pk_deviceTemplate;
                    saveVariable.SVARTYPE = variable.SVARTYPE;
                    saveVariable.SVARCODE = variable.SVARCODE;
                    saveVariable.SVARNAME = variable.SVARNAME;
                    saveVariable.SVARADDRESS = variable.SVARADDRESS;
                    saveVariable.SFORMULA = variable.SFORMULA;
                    saveVariable.BISARCHIVE = variable.BISARCHIVE;
                    saveVariable.SARCHIVEMODE = variable.SARCHIVEMODE;
                    saveVariable.IARCHIVEPERIOD_VALUE = variable.IARCHIVEPERIOD_VALUE;
                    saveVariable.SARCHIVEPERIOD_TYPE = variable.SARCHIVEPERIOD_TYPE;
                    saveVariable.IUPDATEPERIOD = variable.IUPDATEPERIOD;
                    saveVariable.SOPCUAPATH = variable.SOPCUAPATH;
                    saveVariable.SINPUTTIME = DateTime.Now;
                    saveVariable.SINPUTUSER = "admin";
                    db.KR_DEVICE_TEMP_VARIABLE.Add(saveVariable);
                }
                else
                {
                    // An existing variable is moved to this template if it belonged to another
                    // one. Its DR flag is left unchanged.
                    existing.PK_DEVICE_TEMP = pk_deviceTemplate;
                    existing.SVARTYPE = variable.SVARTYPE;
                    existing.SVARCODE = variable.SVARCODE;
                    existing.SVARNAME = variable.SVARNAME;
                    existing.SVARADDRESS = variable.SVARADDRESS;
                    existing.SFORMULA = variable.SFORMULA;
                    existing.BISARCHIVE = variable.BISARCHIVE;
                    existing.SARCHIVEMODE = variable.SARCHIVEMODE;
                    existing.IARCHIVEPERIOD_VALUE = variable.IARCHIVEPERIOD_VALUE;
                    existing.SARCHIVEPERIOD_TYPE = variable.SARCHIVEPERIOD_TYPE;
                    existing.IUPDATEPERIOD = variable.IUPDATEPERIOD;
                    existing.SOPCUAPATH = variable.SOPCUAPATH;
                    existing.SLASTTIME = DateTime.Now;
                    existing.SLASTUSER = "admin";
                    db.KR_DEVICE_TEMP_VARIABLE.Update(existing);
                }
            }
            // Returns the number of rows written; all variables are committed together.
            var result = db.SaveChanges();
            return result;
        }

        /// <summary>
        /// 删除设备模板
        /// </summary>
        public int Delete(Guid[] pk)
        {
            // PKs that match no row are ignored. Rows that are already deleted still match and get
            // their last-modified fields updated.
            var temps = (from row in db.KR_DEVICE_TEMP
                         where pk.Contains(row.PK)
                         select row).ToList();
            foreach (var temp in temps)
            {
                // Soft delete: the row stays, and reads that filter on DR == false stop returning
                // it.
                temp.DR = true;
                temp.SLASTTIME = DateTime.Now;
                temp.SLASTUSER = "admin";
            }
            var result = db.SaveChanges();
            return result;
        }

        /// <summary>
        /// 删除设备模板下的变量
        /// </summary>
        public int DeleteTemplateVariables(Guid[] pk)
        {
            // Same soft-delete pattern as Delete, applied to template variables by their own PKs.
            var variables = (from row in db.KR_DEVICE_TEMP_VARIABLE
                         where pk.Contains(row.PK)
                         select row).ToList();
            foreach (var variable in variables)
            {
                variable.DR = true;
                variable.SLASTTIME = DateTime.Now;
                variable.SLASTUSER = "admin";
            }
            var result = db.SaveChanges();
            return result;
        }

        /// <summary>
        /// 获取模板配置
        /// </summary>
        public KR_PROTOCOL_CONFIG GetConfig(Guid pk)
        {
            // Returns null when the template has no live saved config.
            var protocolConfig = db.KR_PROTOCOL_CONFIG.SingleOrDefault(row => row.PK == pk && row.DR == false);
            return protocolConfig;
        }
        /// <summary>
        /// 获取模板配置 无配置则 从协议读取 并返回
        /// </summary>
        public List<ConfigModel> GetTemplateConfig(Guid pk)
        {
            // model is the result. cfg is only used to test whether the saved JSON holds any
            // entries.
            List<ConfigModel> model = new List<ConfigModel>();
            List<ConfigModel> cfg = new List<ConfigModel>();
            KR_PROTOCOL_CONFIG prtclcfg = db.KR_PROTOCOL_CONFIG.SingleOrDefault(row => row.PK == pk && row.DR == false);
            KR_DEVICE_TEMP template = db.KR_DEVICE_TEMP.SingleOrDefault(row => row.PK == pk && row.DR == false);

            // Saved settings are one JSON array of ConfigModel in SCONFIG, as written by
            // SaveTemplateConfig.
            if (prtclcfg != null) {
                cfg = JsonConvert.DeserializeObject<List<ConfigModel>>(prtclcfg.SCONFIG);
            }

            //判断是否有保存配置 无配置则 从协议读取
            if (cfg != null && cfg.Count() > 0)
            {
                // The same JSON is parsed a second time for the result, so an empty saved array
                // also leads to the protocol fallback.
                model = JsonConvert.DeserializeObject<List<ConfigModel>>(prtclcfg.SCONFIG);
            }else{
                // Single throws if the template's protocol is missing or deleted. The fallback
                // needs a live template row for this PK.
                KR_PROTOCOL protocol = db.KR_PROTOCOL.Single(row=> row.PK == template.PK_PROTOCOL && row.DR == false);
                // The config assembly's file name is the protocol's SDLLFILE value with
                // ".Config.dll" appended. It is looked up in the "protocol" folder under
                // AssemblyPath.
                string assemblyname = protocol.SDLLFILE + ".Config.dll";
                Assembly assembly = null;
                // When no assembly comes back, model stays empty and the method returns an empty
                // list.
                assembly = AssemblyFactory.GetAssembly(assemblyname, System.IO.Path.Combine(AssemblyPath, "protocol"),false);
                if (assembly != null)
                {
                    var types = assembly.GetTypes();
                    foreach (var objectType in types)//遍历每个类
                    {
                        TypeInfo objectTypeInfo = objectType.GetTypeInfo();
                        // Only classes derived from Protocol.Device supply settings. Each one adds
                        // its attributed properties to the same list, and entries already added
                        // are not added again.
                        if (objectTypeInfo.IsSubclassOf(typeof(Ixvino.IMR.Protocol.Device)))
                        {
                            //找到了 生成配置对象
                            InitConfigModel(objectType, model);
                        }
                    }
                }



            }

            // Deserialization can yield null. In that case an empty list is returned instead of
            // null.
            if (model == null) model = new List<ConfigModel>();
            else
            {
                // Only entries whose group is exactly "协议" or "协议_模板" are returned; entries in
                // other groups are dropped.
                model = model.FindAll(row => row.ChannelType == "协议" || row.ChannelType == "协议_模板");
            }
            return model;
        }


        /// <summary>
        /// Adds one ConfigModel to lstcfg for each property of t that has ConfigAttribute. It
        /// recurses up to the root base type first, so base-class settings come before derived
        /// ones.
        /// </summary>
        private void InitConfigModel(Type t,List<ConfigModel> lstcfg)
        {
            TypeInfo typeInfo = t.GetTypeInfo();
            //反射
            if (typeInfo.BaseType != null) InitConfigModel(typeInfo.BaseType, lstcfg);

            // GetProperties also returns inherited public properties. Those were added during the
            // base-type recursion and are skipped by the Exists check below.
            var piArray = t.GetProperties();
            foreach (var pi in piArray)
            {
                var ca = pi.GetCustomAttribute<ConfigAttribute>(false);
                if (ca != null)
                {
                    // A property and group pair is added only once. The same property name in a
                    // different group gives a separate entry.
                    if (!lstcfg.Exists(row => row.PropertyName == pi.Name && row.ChannelType == ca.Group.ToString()))
                    {
                        ConfigModel model = new ConfigModel();
                        model.Label = ca.Label;
                        model.PropertyName = pi.Name;
                        model.ValueType = pi.PropertyType.FullName;
                        model.ChannelType = ca.Group.ToString();//带入协议传下来的类别 协议/通道/设备
                        // Enum-typed settings get a fixed list of choices, one per enum value.
                        if (pi.PropertyType.GetTypeInfo().IsEnum)
                        {
                            model.SelectItems = new List<ConfigModel.SelectItem>();
                            foreach (var value in Enum.GetValues(pi.PropertyType))
                            {
                                string name = Enum.GetName(pi.PropertyType, value);
                                ConfigModel.SelectItem si = new ConfigModel.SelectItem();
                                si.Text = name;
                                // Each option stores the member name as Text and the numeric value
                                // as a string. For example, an enum {A = 0, B = 2} gives ("A",
                                // "0") and ("B", "2").
                                si.Value = ((int)value).ToString();
                                model.SelectItems.Add(si);
                            }
                        }
                        lstcfg.Add(model);
                    }
                }
            }
        }

        /// <summary>
        /// 保存通道配置
        /// </summary>
        public KR_PROTOCOL_CONFIG SaveTemplateConfig(Guid templatePk, List<ConfigModel> protocolconfig)
        {

             List<ConfigModel> cfg = protocolconfig;
             // The config row uses the template's PK as its own PK, which is how
             // GetTemplateConfig, Save and SaveBatchByTemplate find it.
             var config = db.KR_PROTOCOL_CONFIG.SingleOrDefault(row => row.PK == templatePk && row.DR == false);
            if (config == null)
            {
                // The first save inserts a row. Later saves replace the whole serialized list in
                // the same row, so omitted entries are lost.
                KR_PROTOCOL_CONFIG model = new KR_PROTOCOL_CONFIG();
                model.PK = templatePk;
                model.SCONFIG = Newtonsoft.Json.JsonConvert.SerializeObject(cfg);
                model.SINPUTUSER = "admin";
                model.SINPUTTIME = DateTime.Now;
                db.KR_PROTOCOL_CONFIG.Add(model);
                config = model;
            }
            else
            {
                // The update lookup only matches live rows. A soft-deleted config with this PK
                // goes to the insert branch instead.
                config.SCONFIG = Newtonsoft.Json.JsonConvert.SerializeObject(cfg);
                config.SLASTUSER = "admin";
                config.SLASTTIME = DateTime.Now;

            }
            var result = db.SaveChanges();
            return config;
        }

        /// <summary>
        /// 根据设备模板实现批量导入
        /// </summary>
        public int SaveBatchByTemplate(Guid pk_upperEntity,Guid pk_deviceTemplate,Guid[] pk_channels,List<DeviceTempModel> devices)
        {
            // All checks run before anything is added to the context, so a failed import writes
            // nothing.
            if(pk_upperEntity == Guid.Empty)
            {
                throw new Exception("上位机PK不能为空");
            }
            int upperEntityCount = db.KR_UPPER_ENTITY.Where(row=>row.PK == pk_upperEntity && row.DR == false).Count();
            if(upperEntityCount == 0)
            {
                throw new Exception("上位机PK错误");
            }
            if(pk_deviceTemplate == Guid.Empty)
            {
                throw new Exception("设备模板PK不能为空");
            }
            int deviceTemplateCount = db.KR_DEVICE_TEMP.Where(row=>row.PK == pk_deviceTemplate && row.DR == false).Count();
            if(deviceTemplateCount == 0)
            {
                throw new Exception("设备模板PK错误");
            }

            // Running total of the variables in the request, checked against the upper entity's
            // protocol-variable limit.
            int dbVarCount = 0;//检查当前变量数是否超限      
            // Stored codes and names are prefixed with the channel's, so each candidate device is
            // checked under every selected channel's prefix.
            var channels = db.KR_CHANNEL.Where(row => pk_channels.Contains(row.PK)).ToList();
            foreach(var device in devices)
            {
                if (string.IsNullOrEmpty(device.SDEVICECODE))
                {
                    throw new Exception("设备代码不能为空");
                }
                //删除的设备不应计算进内（保存的代码带通道代码前缀）
                var codes = channels.Select(row => row.SCHANNELCODE + "_" + device.SDEVICECODE).ToList();
                // For example, channel code "CH1" and device code "D01" are checked as "CH1_D01"
                // among the live devices of this upper entity.
                var deviceCodeCount = db.KR_DEVICE.Where(row => row.PK_UPPER_ENTITY == pk_upperEntity && codes.Contains(row.SDEVICECODE) && row.DR == false).Count();
                if (deviceCodeCount > 0)
                {
                    throw new Exception("上位机设备代码不能重复");
                }
                if (string.IsNullOrEmpty(device.SDEVICENAME))
                {
                    throw new Exception("设备名称不能为空");
                }
                //删除的设备不应计算进内
                var names = channels.Select(row => row.SCHANNELNAME + "_" + device.SDEVICENAME).ToList();
                var deviceNameCount = db.KR_DEVICE.Where(row => row.PK_UPPER_ENTITY == pk_upperEntity && names.Contains(row.SDEVICENAME) && row.DR == false).Count();
                if (deviceNameCount > 0)
                {
                    throw new Exception("上位机设备名称不能重复");
                }
                // Variable codes get one more segment, so "T" becomes "CH1_D01_T" and must not
                // match any live variable on this upper entity.
                foreach (var variable in device.variables)
                {
                    var varcodes = codes.Select(code => code + "_" + variable.SVARCODE).ToList();
                    int queryCount = db.KR_VARIABLE.Where(row => row.PK_UPPER_ENTITY == pk_upperEntity && varcodes.Contains(row.SVARCODE) && row.DR == false).Count();
                    if (queryCount > 0)
                    {
                        throw new Exception("变量CODE重复，数据库已有相同变量CODE");
                    }
                }
                // Each device's variable count is added once to the running total.
                dbVarCount += device.variables.Count;
            }
            //获取一些必须的数据
            var powerVarCount = db.KR_VARIABLE.Where(row=>row.SVARCATEGORY == KR_VARIABLE_SVARCATEGORY.协议变量 && row.DR == false
            && row.PK_UPPER_ENTITY == pk_upperEntity).Count();
            // An upper entity with no limit row gets the default of 1024.
            var pks = db.KR_UPPER_ENTITY_LIMIT.SingleOrDefault(row=>row.PK_UPPER_ENTITY == pk_upperEntity);
            var limit = 1024;
            if(pks!=null)
            {
                limit = pks.VAR_LIMIT;
            }
            // For example, with limit 1024, 1000 existing protocol variables and 30 requested,
            // 1030 > 1024 throws, and the message reports 24 left.
            if(powerVarCount + dbVarCount > limit)
            {
                throw new Exception(string.Format("导入失败！变量数超出个数限制，限制使用{0}个协议变量，剩余{1}个可用", limit, limit - powerVarCount));
            }
            // The template must have saved config. Devices take their settings from it, so an
            // import without it is rejected.
            KR_PROTOCOL_CONFIG protocolConfig = db.KR_PROTOCOL_CONFIG.SingleOrDefault(row => row.PK == pk_deviceTemplate && row.DR == false);
            List<ConfigModel> deviceTempProtocolConfig = null;
            if(protocolConfig!=null)
            {
                deviceTempProtocolConfig = JsonConvert.DeserializeObject<List<ConfigModel>>(protocolConfig.SCONFIG);
            }
            else
            {
                throw new Exception("未找到设备模板配置");
            }
            
            //插入KR_DEVICE表和配置表
            foreach(var channelPk in pk_channels)
            {
                // Each selected channel gets its own copy of every device in the request, with the
                // channel's code and name as prefixes.
                KR_CHANNEL channel = db.KR_CHANNEL.SingleOrDefault(row=>row.PK == channelPk);
                //设备表保存
                foreach (var device in devices)
                {
                    // Device, config and variable PKs are generated here, so the config and
                    // variables can refer to the device before anything is saved.
                    KR_DEVICE newDevice = new KR_DEVICE();
                    newDevice.PK = Guid.NewGuid();
                    newDevice.PK_CHANNEL = channelPk;
                    newDevice.PK_UPPER_ENTITY = pk_upperEntity;
                    // Uses the same prefix format as the duplicate checks above, so the checks and
                    // the stored values match.
                    newDevice.SDEVICECODE = channel.SCHANNELCODE + "_" + device.SDEVICECODE;
                    newDevice.SDEVICENAME = channel.SCHANNELNAME + "_" + device.SDEVICENAME;
                    newDevice.SMEMO = device.SMEMO;
                    newDevice.SINPUTUSER = LoginUser.User.SLOGINNAME;
                    newDevice.SINPUTTIME = DateTime.Now;
                    db.KR_DEVICE.Add(newDevice);
                    

                    //设备协议配置保存
                    KR_PROTOCOL_CONFIG deviceProtocolConfig = new KR_PROTOCOL_CONFIG();
                    deviceProtocolConfig.PK = newDevice.PK;
                    // The template JSON is parsed again for each device, so one device's overrides
                    // never carry over to the next.
                    deviceTempProtocolConfig = JsonConvert.DeserializeObject<List<ConfigModel>>(protocolConfig.SCONFIG);//每个设备从模板配置开始
                    foreach(var configModel in device.deviceProtocolConfig)
                    {
                        // Per-device settings replace the group and value of the template entry
                        // with the same PropertyName. Unknown property names are appended
                        // unchanged.
                        var existing = deviceTempProtocolConfig.Find(row => row.PropertyName == configModel.PropertyName);
                        if (existing == null)
                        {
                            deviceTempProtocolConfig.Add(configModel);
                            continue;
                        }
                        existing.ChannelType = configModel.ChannelType;
                        existing.Value = configModel.Value;
                    }
                    
                    deviceProtocolConfig.SCONFIG = Newtonsoft.Json.JsonConvert.SerializeObject(deviceTempProtocolConfig);
                    deviceProtocolConfig.SINPUTUSER = LoginUser.User.SLOGINNAME;
                    deviceProtocolConfig.SINPUTTIME = DateTime.Now;
                    db.KR_PROTOCOL_CONFIG.Add(deviceProtocolConfig);

                    // Every variable in the request is created under each new device, marked as a
                    // protocol variable.
                    foreach(var variable in device.variables)
                    {
                        KR_VARIABLE newVariable = new KR_VARIABLE();
                        newVariable.PK = Guid.NewGuid();
                        newVariable.PK_DEVICE = newDevice.PK;
                        newVariable.PK_UPPER_ENTITY = pk_upperEntity;

                        newVariable.SVARTYPE = variable.SVARTYPE;
                        // The variable code gets the same channel and device prefixes that were
                        // checked for duplicates above.
                        newVariable.SVARCODE = channel.SCHANNELCODE + "_" + device.SDEVICECODE + "_" + variable.SVARCODE;
                        newVariable.SVARNAME = variable.SVARNAME;
                        newVariable.SVARADDRESS = variable.SVARADDRESS;
                        // Formulas refer to other variables by code in square brackets. Those
                        // references are rewritten to the prefixed codes so they point at this
                        // device's own variables.
                        if(!string.IsNullOrEmpty(variable.SFORMULA)&&variable.SFORMULA.Contains("[") && variable.SFORMULA.Contains("]"))
                        {
                            // The lazy match takes each bracketed reference on its own, so
                            // "[a]+[b]" yields "[a]" and "[b]" rather than one long match.
                            Regex re = new Regex(@"\[(.+?)]");
                            MatchCollection mc = re.Matches(variable.SFORMULA);
                            string formula = variable.SFORMULA;
                            // Distinct stops a reference that appears twice from getting the
                            // prefix twice, because Replace already changes every occurrence.
                            foreach (var vars in mc.Select(m => m.Value).Distinct())
                            {
                                formula = formula.Replace(vars.ToString(), channel.SCHANNELCODE + "_" + device.SDEVICECODE + "_" + vars.ToString());
                            }
                            // With channel "C1" and device "D1", "[a]+[b]*2" becomes
                            // "C1_D1_[a]+C1_D1_[b]*2" and then, with the brackets removed,
                            // "C1_D1_a+C1_D1_b*2".
                            newVariable.SFORMULA = formula.Replace("[", "").Replace("]", "");
                        }
                        else
                        {
                            newVariable.SFORMULA = variable.SFORMULA;
                        }
                        
                        newVariable.BISARCHIVE = variable.BISARCHIVE;
                        newVariable.PK_DB = variable.PK_DB;
                        newVariable.SARCHIVEMODE = variable.SARCHIVEMODE;
                        newVariable.IARCHIVEPERIOD_VALUE = variable.IARCHIVEPERIOD_VALUE;
                        newVariable.SARCHIVEPERIOD_TYPE = variable.SARCHIVEPERIOD_TYPE;
                        newVariable.IUPDATEPERIOD = variable.IUPDATEPERIOD;
                        newVariable.SOPCUAPATH = variable.SOPCUAPATH;
                        // Marked as a protocol variable so it counts toward the limit checked for
                        // later imports.
                        newVariable.SVARCATEGORY = KR_VARIABLE_SVARCATEGORY.协议变量;

                        newVariable.SMEMO = variable.SMEMO;
                        newVariable.SINPUTTIME = DateTime.Now;
                        newVariable.SINPUTUSER = LoginUser.User.SLOGINNAME;
                        db.KR_VARIABLE.Add(newVariable);
                    }
                }
            }
            
            // One commit for all devices, configs and variables across all channels. The return
            // value is the total number of rows written.
            var result = db.SaveChanges();
            return result;
        }
    }
}
