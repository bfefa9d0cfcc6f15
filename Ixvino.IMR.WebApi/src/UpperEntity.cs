/*
 * Manages upper entity records through the db context and login user inherited from BaseApi:
 * creating them with a generated code, an activation code and encoded core info, then binding,
 * activating, delaying, listing, reading, resetting and sending commands to them. SCOREINFO holds
 * an EncryptHelper-encoded string of three '#'-separated parts: CPU serial, board or BIOS serial,
 * and an expiry date. Save writes it with empty serials, and ActivationUpper fills the serials
 * from the heartbeat status that GetUpperStatusFromRedis reads. Most readers decode it and expose
 * only the date part. Activation, binding and delay move the status to LIMITEDPERIOD, while
 * deletions and resets are soft and set DR.
 */
using ExcelDataReader;
using Ixvino.IMR.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Ixvino.IMR.WebApi
{
    /// <summary>
    /// Methods that replace SCOREINFO with its date part for display do so on tracked entities
    /// without calling SaveChanges.
    /// </summary>
    public class UpperEntity : BaseApi
    {

        /// <summary>
        ///  接口服务验证机器码
        /// </summary>
        /// <param name="upperEntityPK">运行时</param>
        /// <param name="cpu">cpu</param>
        /// <param name="board">主板</param>
        /// <returns>1 匹配 0 不匹配</returns>
        public int UpperEntityPKMachesMachineInfo(Guid upperEntityPK, string cpu = "", string board = "")
        {
            // cpu and board default to empty, so omitted arguments fail here rather than being
            // compared against blank serials.
            if (upperEntityPK == Guid.Empty)
            {
                throw new Exception("上位机PK为空");
            }
            if (cpu == "")
            {
                throw new Exception("CUP序列号为空");
            }
            if (board == "")
            {
                throw new Exception("主板序列号为空");
            }
            // The lookup does not filter DR, so soft-deleted rows still match.
            KR_UPPER_ENTITY f = db.KR_UPPER_ENTITY.SingleOrDefault(row => row.PK == upperEntityPK);
            if (f == null)
            {
                throw new Exception("没有此运行时");
            }
            if (f.SUPPERSTATUS != KR_UPPER_ENTITY_STATUS.LIMITEDPERIOD && string.IsNullOrEmpty(f.SCOREINFO))
            {
                throw new Exception("此运行时状态错误");
            }
            string codeinfo = EncryptHelper.DecodeCoreInfo(f.SCOREINFO);
            // A decoded value that does not split into exactly three parts throws instead of
            // returning 0.
            if (codeinfo.Split('#').Length != 3)
            {
                throw new Exception("此运行时激活码错误");

            }
            else
            {
                // Only serials are compared and the date part is ignored; e.g. decoded
                // 'C1#B1#date' with cpu 'C1' and board 'B1' returns 1, any other pair returns 0.
                if (codeinfo.Split('#')[0] == cpu && codeinfo.Split('#')[1] == board)
                {
                    return 1;
                }
                else
                {
                    return 0;
                }

            }

        }
        /// <summary>
        ///  获取待激活的网关(上位机实体)列表
        /// </summary>
        /// <param name="companyPK"></param>
        /// <returns></returns>
        public List<KR_UPPER_ENTITY> GetUnactivatedList(Guid? companyPK)
        {
            List<KR_UPPER_ENTITY> f = new List<KR_UPPER_ENTITY>();
            // A null companyPK returns unactivated, non-deleted entities of every company.
            if (companyPK.HasValue)
            {
                f = db.KR_UPPER_ENTITY
                    .Where(
                    row => !row.DR
                    && row.PK_COMPANY.Value == companyPK
                    && row.SUPPERSTATUS == KR_UPPER_ENTITY_STATUS.UNACTIVATED).ToList();
            }
            else
            {
                f = db.KR_UPPER_ENTITY
                   .Where(
                   row => !row.DR
                   && row.SUPPERSTATUS == KR_UPPER_ENTITY_STATUS.UNACTIVATED).ToList();
            }
            return f;

        }
        /// <summary>
        ///  激活运行时
        /// </summary>
        /// <param name="upperEntityPK">运行时</param>
        /// <param name="cpu">cpu</param>
        /// <param name="board">主板</param>
        /// <returns>1 匹配 0 不匹配</returns>
        public int Activate(Guid upperEntityPK, string cpu = "", string board = "")
        {
            if (upperEntityPK == Guid.Empty)
            {
                throw new Exception("上位机PK为空");
            }
            if (cpu == "")
            {
                throw new Exception("CUP序列号为空");
            }
            if (board == "")
            {
                throw new Exception("主板序列号为空");
            }
            KR_UPPER_ENTITY f = db.KR_UPPER_ENTITY.SingleOrDefault(row => row.PK == upperEntityPK);
            // Records cpu, board and the date 30 days from today at midnight, formatted by
            // DateTime.ToString under the current culture; ActivationUpper later parses that date
            // back with DateTime.TryParse.
            string sActivationCode = EncryptHelper.EncodeCoreInfo(cpu + "#" + board + "#" + DateTime.Now.AddDays(30).Date.ToString());
            f.SCOREINFO = sActivationCode;
            f.SUPPERSTATUS = KR_UPPER_ENTITY_STATUS.LIMITEDPERIOD;
            // Returns the row count SaveChanges reports, 0 when nothing was written.
            int rslt = db.SaveChanges();
            if (rslt > 0)
            {
                return rslt;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// 获取当前用户的所属的公司
        /// </summary>
        /// <returns></returns>
        public List<KR_UPPER_ENTITY> GetList()
        {
            List<KR_UPPER_ENTITY> lstUpper = new List<KR_UPPER_ENTITY>();
            // Company users see only their own company's non-deleted entities, newest input first,
            // with Company, Upper and Project loaded.
            if (LoginUser.Company != null)
            {
                lstUpper = db.KR_UPPER_ENTITY
                    .Where(
                        row => !row.DR
                        && row.PK_COMPANY.Value.Equals(LoginUser.Company.PK)).Include(row => row.Company).Include(row => row.Upper).Include(row => row.Project).OrderByDescending(row => row.SINPUTTIME).ToList();
                // For company users the decoded core info is reduced to its date part, so the
                // serials are not returned to them.
                lstUpper.FindAll(u => !string.IsNullOrEmpty(u.SCOREINFO)).ForEach(upper =>
                {
                    string[] stactiveinfo = new string[3];
                    try
                    {
                        stactiveinfo = EncryptHelper.DecodeCoreInfo(upper.SCOREINFO).Split('#');
                    }
                    catch
                    {
                        // A decode failure is logged rather than thrown, so one bad row does not
                        // fail the whole list.
                        LogHelper.Error("SCOREINFO 核心信息格式错误");
                    }
                    if (stactiveinfo.Length == 3)
                    {
                        upper.SCOREINFO = stactiveinfo[2];
                    }
                    else
                    {
                        upper.SCOREINFO = "";
                    }
                    // When the linked upper's memo equals the marker text checked here, PK_FOLDER
                    // is reused to carry the PK of the entity's first index page (BISINDEX).
                    if (upper.Upper.SMEMO == "默认首页") {
                        List<KR_PAGE> lstpages = db.KR_PAGE.Where(row => row.PK_UPPER_ENTITY == upper.PK && row.BISINDEX).ToList();
                        if(lstpages != null && lstpages.Count>0) {
                            upper.PK_FOLDER = lstpages[0].PK;
                        }
                    }
                });
            }
            else if (LoginUser.User.STYPE.Equals(KR_USER_STYPE.IMR) || LoginUser.User.STYPE.Equals(KR_USER_STYPE.ADMIN))
            {
                lstUpper = db.KR_UPPER_ENTITY
                    .Where(row => !row.DR)
                    .Include(row => row.Company).Include(row => row.Upper).Include(row => row.Project).OrderByDescending(row => row.SINPUTTIME).ToList();
                // Platform users get the full decoded string, serials included; ToArray takes a
                // snapshot of the filtered rows before the loop.
                var list = lstUpper.FindAll(u => !string.IsNullOrEmpty(u.SCOREINFO)).ToArray();
                foreach (KR_UPPER_ENTITY upper in list)
                {
                    string codeinfo = EncryptHelper.DecodeCoreInfo(upper.SCOREINFO);
                    upper.SCOREINFO = codeinfo;
                }
            } else
            {
                throw new Exception("当前登录信息异常，请联系工作人员！");
            }

            return lstUpper;
        }

        /// <summary>
        /// 获取项目的实体列表
        /// </summary>
        /// <param name="pk_project"></param>
        /// <returns></returns>
        public List<KR_UPPER_ENTITY> GetListByProject(Guid pk_project)
        {
            List<KR_UPPER_ENTITY> lstUpper = new List<KR_UPPER_ENTITY>();
            lstUpper = db.KR_UPPER_ENTITY
                .Where(
                    row => !row.DR
                    && row.PK_PROJECT.Value.Equals(pk_project)).Include(row => row.Company).Include(row => row.Upper).Include(row => row.Project).OrderByDescending(row => row.SINPUTTIME).ToList();
            // Decoding here is not wrapped in try/catch, so one malformed value makes the whole
            // call throw.
            lstUpper.FindAll(u => !string.IsNullOrEmpty(u.SCOREINFO)).ForEach(m =>
            {
                string[] stactiveinfo = EncryptHelper.DecodeCoreInfo(m.SCOREINFO).Split('#');
                if (stactiveinfo.Length == 3)
                {
                    m.SCOREINFO = stactiveinfo[2];
                }
                else
                {
                    m.SCOREINFO = "";
                }
            });
            return lstUpper;
        }

        /// <summary>
        /// 延期实体
        /// </summary>
        /// <param name="upperentity"></param>
        /// <returns></returns>
        public KR_UPPER_ENTITY OffLineDelayUpper(Guid upperentity, string codeinfo)
        {
            // Only a non-deleted entity can be delayed; no match throws.
            KR_UPPER_ENTITY f = db.KR_UPPER_ENTITY.SingleOrDefault(row => !row.DR && row.PK.Equals(upperentity));
            if (f?.PK == null)
            {
                throw new Exception("延期失败，未找到可激活的上位机实体，请联系工作人员！");
            }
            // The supplied code is decoded only to validate it; an empty result, or one with
            // exactly three '#' characters, is rejected.
            string codescore = EncryptHelper.DecodeCoreInfo(codeinfo);
            if (codescore.Equals("") || codescore.Count(d => d.Equals('#')) == 3)
            {
                throw new Exception("延期失败，延期信息错误，请联系工作人员！");
            }
            // The login user needs a power code of either serverMT or upperEntityMT.
            if(!LoginUser.Powers.Any(p=>p.PowerCode.Equals("serverMT")||p.PowerCode.Equals("upperEntityMT")))
            {
                throw new Exception("延期失败，没有该操作权限，请联系工作人员！");
            }

            // The code is stored as given, still encoded, which is the same form the other methods
            // decode from SCOREINFO.
            f.SCOREINFO = codeinfo;
            f.SUPPERSTATUS = KR_UPPER_ENTITY_STATUS.LIMITEDPERIOD; ;
            // Rebinds the entity to the caller's company, so LoginUser.Company must be non-null
            // here.
            f.PK_COMPANY = LoginUser.Company.PK;

            f.SLASTTIME = DateTime.Now;
            f.SLASTUSER = LoginUser.User.SLOGINNAME;
            db.SaveChanges();
            // The same code is also put in IMRCache under the key VerificationInfo, with 3600 as
            // the third argument.
            IMRCache.SetValue("VerificationInfo", codeinfo, 3600);
            return f;
        }

        /// <summary>
        /// 激活实体
        /// </summary>
        /// <param name="activationCode"></param>
        /// <returns></returns>
        public KR_UPPER_ENTITY ActivationUpper(string activationCode, string supperName = "")
        {
            // The entity is found by the activation code assigned in Save, ignoring soft-deleted
            // rows.
            KR_UPPER_ENTITY f = db.KR_UPPER_ENTITY.SingleOrDefault(row => !row.DR && activationCode.Equals(row.SACTIVATIONCODE));
            if (f?.PK == null)
            {
                throw new Exception("激活失败，未找到可激活的上位机实体，请联系工作人员！");
            }

            UpperStatus upperStatus = new UpperStatus() { };
            string codeinfoNewJoin = "";
            // Decoded before the switch so that both the UNACTIVATED and EXPIRE branches can carry
            // over the date part; statuses that throw below still pay for this decode.
            string[] stactiveinfo = EncryptHelper.DecodeCoreInfo(f.SCOREINFO).Split('#');
            string codeinfo = "";
            switch (f.SUPPERSTATUS)
            {
                case KR_UPPER_ENTITY_STATUS.UNACTIVATED:
                    // Activation needs a heartbeat record in Redis with ActiveTime set and both
                    // serials present.
                    upperStatus = GetUpperStatusFromRedis(f.PK);
                    if (upperStatus == null || (!upperStatus.ActiveTime.HasValue))
                        throw new Exception("激活失败，上位机实体未连接，请联系工作人员！");
                    if (string.IsNullOrEmpty(upperStatus.CPUSerialNumber) || string.IsNullOrEmpty(upperStatus.BIOSSerialNumber))
                        throw new Exception("激活失败，未获取到上位机设备信息，请联系工作人员！");
                    codeinfoNewJoin = upperStatus.CPUSerialNumber + "#" + upperStatus.BIOSSerialNumber;

                    if (stactiveinfo.Length == 3)
                    {
                        // e.g. CPU 'C1', BIOS 'B1' and stored '##date' give 'C1#B1#date'; when the
                        // stored value lacks three parts, the result has no date part.
                        codeinfoNewJoin += "#" + stactiveinfo[2];
                    }
                    codeinfo = EncryptHelper.EncodeCoreInfo(codeinfoNewJoin);
                    // An empty encode result throws before any field on the entity changes.
                    if (string.IsNullOrEmpty(codeinfo))
                        throw new Exception("激活失败，设备信息加密异常，请联系工作人员！");
                    f.SCOREINFO = codeinfo;
                    f.SUPPERSTATUS = KR_UPPER_ENTITY_STATUS.LIMITEDPERIOD;
                    // An empty supperName keeps the existing name.
                    if (!supperName.Equals(""))
                    {
                        f.SUPPERNAME = supperName;
                    }
                    f.PK_COMPANY = LoginUser.Company.PK;
                    f.SLASTTIME = DateTime.Now;
                    f.SLASTUSER = LoginUser.User.SLOGINNAME;
                    db.SaveChanges();

                    break;
                case KR_UPPER_ENTITY_STATUS.LIMITEDPERIOD:
                    throw new Exception("激活失败，该上位机实体已激活，请联系工作人员！");
                case KR_UPPER_ENTITY_STATUS.EXCEPTION:
                    throw new Exception("激活失败，该上位机实体处于异常状态，请联系工作人员！");
                case KR_UPPER_ENTITY_STATUS.DISABLED:
                    throw new Exception("激活失败，该上位机实体已停用，请联系工作人员！");
                case KR_UPPER_ENTITY_STATUS.EXPIRE:
                    // EXPIRE runs the same heartbeat checks as activation, but unlike activation
                    // it changes neither company nor name.
                    upperStatus = GetUpperStatusFromRedis(f.PK);
                    if (upperStatus == null || (!upperStatus.ActiveTime.HasValue))
                        throw new Exception("延期失败，上位机实体未连接，请联系工作人员！");
                    if (string.IsNullOrEmpty(upperStatus.CPUSerialNumber) || string.IsNullOrEmpty(upperStatus.BIOSSerialNumber))
                        throw new Exception("延期失败，未获取到上位机设备信息，请联系工作人员！");
                    codeinfoNewJoin = upperStatus.CPUSerialNumber + "#" + upperStatus.BIOSSerialNumber;
                    if (stactiveinfo.Length == 3)
                    {
                        // The stored date must parse under the current culture and must not be
                        // earlier than now; a past or unparsable date throws instead of renewing.
                        if (DateTime.TryParse(stactiveinfo[2], out DateTime _time))
                        {
                            if (DateTime.Compare(_time, DateTime.Now) < 0)
                                throw new Exception("延期失败，当前上位机运行期限已到，请联系工作人员进行变更！");
                        }
                        else
                        {
                            throw new Exception("延期失败，当前上位机运行期限异常，请联系工作人员进行变更！");
                        }
                        // The date is carried over unchanged, so renewing here does not move the
                        // expiry.
                        codeinfoNewJoin += "#" + stactiveinfo[2];
                    }
                    codeinfo = EncryptHelper.EncodeCoreInfo(codeinfoNewJoin);
                    
                    f.SCOREINFO = codeinfo;

                    f.SUPPERSTATUS = KR_UPPER_ENTITY_STATUS.LIMITEDPERIOD;
                    f.SLASTTIME = DateTime.Now;
                    f.SLASTUSER = LoginUser.User.SLOGINNAME;
                    db.SaveChanges();
                    break;
                default:
                    throw new Exception("激活失败，该上位机实体处于异常状态，请联系工作人员！");
            }
            return f;
        }
       

        /// <summary>
        /// 获取一个新的实体对象
        /// </summary>
        /// <returns></returns>
        public KR_UPPER_ENTITY GetNew()
        {
            // Returns an unsaved entity stamped with input time and login name; nothing is added
            // to the context.
            KR_UPPER_ENTITY upperEntity = new KR_UPPER_ENTITY();
            upperEntity.SINPUTTIME = DateTime.Now;
            upperEntity.SINPUTUSER = LoginUser.User.SLOGINNAME;
            return upperEntity;
        }

        /// <summary>
        /// 保存上位机实体对象
        /// </summary>
        /// <param name="upperentity"></param>
        /// <param name="servercode"></param>
        /// <returns></returns>
        public KR_UPPER_ENTITY Save(KR_UPPER_ENTITY upperentity, string servercode = "S0")
        {
            // Single throws when PK_UPPER names no KR_UPPER row, so both the insert path and the
            // update path need a valid upper.
            KR_UPPER f = db.KR_UPPER.Single(row => row.PK == upperentity.PK_UPPER);

            //  获取待插入的运行时实体
            KR_UPPER_ENTITY ue = db.KR_UPPER_ENTITY.SingleOrDefault(row => row.PK == upperentity.PK);
            // No row with the passed PK means insert; otherwise only company, project, upper, name
            // and model are copied onto the tracked row.
            if (ue == null)
            {
                // Users without a company insert with Guid.Empty and skip the limit check.
                upperentity.PK_COMPANY = LoginUser.Company == null ? Guid.Empty : LoginUser.Company.PK;
                if (upperentity.PK_COMPANY != null && upperentity.PK_COMPANY != Guid.Empty)
                {
                    //验证公司实体注册数量
                    var com = db.KR_COMPANY.Single(row => row.PK == upperentity.PK_COMPANY && !row.DR);
                    var upperentitycount = db.KR_UPPER_ENTITY.Where(row => !row.DR && row.PK_COMPANY == upperentity.PK_COMPANY).Count();
                    // e.g. SRTLIMIT 5 with 5 non-deleted entities gives 0 and throws; with 4
                    // entities it gives 1 and the insert goes ahead.
                    int count = com.SRTLIMIT - upperentitycount;
                    if (count <= 0)
                    {
                        throw new System.Exception("您的公司账号允许添加的运行为" + com.SRTLIMIT + ",已达上限，需要更多运行时请联系我们");
                    }
                }
                if (string.IsNullOrEmpty(upperentity.SUPPERNAME))
                {
                    upperentity.SUPPERNAME = "iMRX设备";
                }
                //  生成运行时编码
                servercode = servercode.Length > 0 ? servercode + "-" : "";
                // Max compares codes as strings within the same upper; no rows gives ''.
                string maxcode = db.KR_UPPER_ENTITY.Where(row => row.PK_UPPER == upperentity.PK_UPPER && !row.DR).Max(row => row.SUPPERCODE) ?? "";
                string[] arrmaxcode = maxcode.Split(new char[] { '-' });
                string maxnum = "";
                // For 'ABC-S0-C0005' the last segment 'C0005' loses its first character and gives
                // '0005'; with no existing code the split has one part and maxnum is '1'.
                if (arrmaxcode.Length > 1)
                {
                    maxnum = arrmaxcode[arrmaxcode.Length - 1].Remove(0, 1);
                }
                else
                {
                    maxnum = "1";
                }
                bool bool_tryparse = int.TryParse(maxnum, out int i);
                // The parsed number is incremented, so '0005' gives 6 and '1' gives 2; unparsable
                // text restarts at 1.
                if (bool_tryparse) i++; else i = 1;
                string sUpperCode = f.SUPPERCODE;
                ue = upperentity;
                ue.DBUYTIME = DateTime.Now;
                ue.SINPUTTIME = DateTime.Now;
                ue.SINPUTUSER = LoginUser.User.SLOGINNAME;
                // With upper code 'ABC', servercode 'S0' and i = 6, the code is 'ABC-S0-C0006':
                // upper code, server prefix, last character of the upper code, then i padded to
                // four digits.
                ue.SUPPERCODE = sUpperCode + "-" + servercode + sUpperCode[sUpperCode.Length - 1] + i.ToString().PadLeft(4, '0');
                ue.SVERSION = "0.0.0";
                ue.SUPPERSTATUS = KR_UPPER_ENTITY_STATUS.UNACTIVATED;
                string actcode = EncryptHelper.CreatActivationCode();
                // Regenerates until no row, deleted or not, already holds the activation code,
                // since ActivationUpper finds entities by it.
                while (db.KR_UPPER_ENTITY.Any(row => row.SACTIVATIONCODE == actcode))
                {
                    actcode = EncryptHelper.CreatActivationCode();
                }
                ue.SACTIVATIONCODE = actcode;
                // Core info starts with empty serials and an expiry 30 days ahead at midnight,
                // which still gives three '#'-separated parts; upper code IMR-002 gets 100 years
                // instead.
                ue.SCOREINFO = EncryptHelper.EncodeCoreInfo("##" + DateTime.Now.AddDays(30).Date.ToString());
                if (f.SUPPERCODE == "IMR-002")
                {
                    ue.SCOREINFO = EncryptHelper.EncodeCoreInfo("##" + DateTime.Now.AddYears(100).Date.ToString());
                }

                db.KR_UPPER_ENTITY.Add(upperentity);
                var activeLimit = new KR_UPPER_ENTITY_LIMIT();
                // SSYSCONFIG must be JSON holding var_limit, page_limit and pro_limit, and a
                // missing key throws; the values go into a KR_UPPER_ENTITY_LIMIT keyed by the new
                // entity's PK.
                JObject oAdvancedSettings = JsonConvert.DeserializeObject<JObject>(f.SSYSCONFIG);
                activeLimit.PK_UPPER_ENTITY = upperentity.PK;
                activeLimit.VAR_LIMIT = oAdvancedSettings.GetValue("var_limit").ToObject<int>();
                activeLimit.PAGE_LIMIT = oAdvancedSettings.GetValue("page_limit").ToObject<int>();
                activeLimit.PRO_LIMIT = oAdvancedSettings.GetValue("pro_limit").ToObject<int>();
                db.KR_UPPER_ENTITY_LIMIT.Add(activeLimit);
            }
            else
            {
                ue.PK_COMPANY = upperentity.PK_COMPANY;
                ue.PK_PROJECT = upperentity.PK_PROJECT;
                ue.PK_UPPER = upperentity.PK_UPPER;
                ue.SUPPERNAME = upperentity.SUPPERNAME;
                ue.SUPPERMODEL = upperentity.SUPPERMODEL;
                ue.SLASTTIME = DateTime.Now;
                ue.SLASTUSER = LoginUser.User.SLOGINNAME;
            }
           
            // One SaveChanges writes the entity and, on insert, its limit row together; the entity
            // itself is returned.
            int rslt = db.SaveChanges();
            return ue;
        }
        /// <summary>
        /// 根据主键获取一个单体的KR_UPPER_CONFIG
        /// </summary>
        /// <param name="pk"></param>
        /// <returns></returns>
        public object GetByPK(Guid pk )
        {
            // Upper is loaded with the entity; null comes back when the PK is missing or
            // soft-deleted.
            var lstUpper = db.KR_UPPER_ENTITY
                .Where(
                    row => row.PK == pk && !row.DR).Include(row => row.Upper).ToList();
            KR_UPPER_ENTITY upper = null;
            if (lstUpper.Count > 0)
            {
                 upper = lstUpper[0];
            }
            else
            {
                return null;
            }
            // SCOREINFO is replaced with the date part, or with '' when the decoded value does not
            // split into three parts.
            string codeinfo = EncryptHelper.DecodeCoreInfo(upper.SCOREINFO);
            string info = "";
            if (codeinfo.Split('#').Length == 3)
            {
                info = codeinfo.Split('#')[2];
            }
            upper.SCOREINFO = info;
            return upper;
        }

        /// <summary>
        /// 查询序列号是否过期
        /// </summary>
        /// <param name="upperEntityPk"></param>
        /// <returns></returns>
        public string getExpireDate(Guid upperEntityPk)
        {
            // Returns the stored expiry date text, or '' when no live row exists or the decoded
            // value is malformed; the date is not compared with now.
            var lstUpper = db.KR_UPPER_ENTITY.SingleOrDefault(row => row.PK == upperEntityPk && !row.DR);
            string info = "";
            if (lstUpper != null)
            {
                string codeinfo = EncryptHelper.DecodeCoreInfo(lstUpper.SCOREINFO);
                if (codeinfo.Split('#').Length == 3)
                {
                    info = codeinfo.Split('#')[2];
                }
            }
            return info;
        }

        /// <summary>
        /// 修改实体名称
        /// </summary>
        /// <param name="PK"></param>
        /// <param name="SUPPERNAME"></param>
        /// <returns></returns>
        public KR_UPPER_ENTITY SaveName(Guid PK, string SUPPERNAME)
        {
            
                // Single throws when the entity is missing or soft-deleted.
                KR_UPPER_ENTITY ue = db.KR_UPPER_ENTITY.Single(row => row.PK == PK && !row.DR);
                ue.SUPPERNAME = SUPPERNAME;
                ue.SLASTTIME = DateTime.Now;
                ue.SLASTUSER = LoginUser.User.SLOGINNAME;
                int rslt = db.SaveChanges();
            return ue;
        }

        /// <summary>
        /// 发布消息到上位机
        /// </summary>
        /// <param name="PK"></param>
        /// <param name="commandname"></param>
        public void Deploy(Guid PK, string commandname)
        {
        }

        /// <summary>
        /// 发布演示数据到上位机
        /// </summary>
        /// <param name="PK"></param>
        /// <param name="commandname"></param>
        /// <param name="args"></param>
        public void SendCommandToUpper(Guid PK, string commandname, string websocketsessionid, string[] args)
        {
            // Single throws for a missing or soft-deleted entity, so commands go only to live
            // entities.
            KR_UPPER_ENTITY ue = db.KR_UPPER_ENTITY.Single(row => row.PK == PK && !row.DR);
            // The endpoint is looked up by the PK string; when none is found, nothing is sent.
            if (RedisHelper.GetIP(PK.ToString(), out IPEndPoint point))
            {
                // Command names are matched case-insensitively through ToUpper, and an unknown
                // name sends nothing.
                switch (commandname.ToUpper())
                {
                    case "STATUS":
                        base.SendCommand(point, MessageTypeEnum.getStatus, websocketsessionid, LoginUser.PK, null);
                        break;
                    case "DEPLOY":
                        // DEPLOY and SIMDATA send args as UTF-8 JSON, while STATUS and STATUSCLOSE
                        // send no payload.
                        byte[] upperentity = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(args));
                        base.SendCommand(point, MessageTypeEnum.Deploy, websocketsessionid, LoginUser.PK, upperentity);
                        break;
                    case "STATUSCLOSE":
                        base.SendCommand(point, MessageTypeEnum.CloseStatus, websocketsessionid, LoginUser.PK, null);
                        break;
                    case "SIMDATA":
                        byte[] demovariable = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(args));
                        base.SendCommand(point, MessageTypeEnum.SimulatorData, websocketsessionid, LoginUser.PK, demovariable);
                        break;
                    default:
                        break;
                }
            };
        }

        /// <summary>
        /// 关闭上位机状态反馈
        /// </summary>
        /// <param name="PK"></param>
        public void CloseStatus(Guid PK,string[] websocketsessionids)
        {
            // Throws for a missing or soft-deleted entity before any message is sent.
            KR_UPPER_ENTITY ue = db.KR_UPPER_ENTITY.Single(row => row.PK == PK && !row.DR);
            if (RedisHelper.GetIP(PK.ToString(), out IPEndPoint point))
            {
                // Sends one CloseStatus message per websocket session id, all to the same
                // endpoint.
                foreach(string wsid in websocketsessionids) {
                    base.SendCommand(point, MessageTypeEnum.CloseStatus, wsid, LoginUser.PK, null);
                }
                
            };
        }

        /// <summary>
        /// 删除运行时的全部变量
        /// </summary>
        /// <param name="PK"></param>
        /// <returns></returns>
        public int DeleteAllInnerVariable(Guid PK)
        {
            // Soft-deletes only variables tied directly to the entity and returns the row count
            // SaveChanges reports, 0 when none were live.
            var variables = db.KR_VARIABLE.Where(row => row.PK_UPPER_ENTITY == PK && !row.DR).ToList();
            foreach (KR_VARIABLE varia in variables)
            {
                varia.DR = true;
                varia.SLASTTIME = DateTime.Now;
                varia.SLASTUSER = LoginUser.User.SLOGINNAME;
            }
            int rslt = db.SaveChanges();
            return rslt;
        }

        /// <summary>
        /// 重置运行时
        /// </summary>
        /// <param name="PK"></param>
        /// <returns></returns>
        public int ResetUpperEntity(Guid PK)
        {
            // Soft-deletes folders, then channels, then the devices on those channels, then the
            // variables on those devices; each query needs the PKs gathered by the one before, and
            // a single SaveChanges writes them all.
            var folders = db.KR_FOLDER.Where(row => row.PK_UPPER_ENTITY == PK && !row.DR).ToList();
            foreach (KR_FOLDER folder in folders)
            {
                folder.DR = true;
                folder.SLASTTIME = DateTime.Now;
                folder.SLASTUSER = LoginUser.User.SLOGINNAME;
            }

            //node02 通道自定义设置
            List<KR_CHANNEL> lstChannel = db.KR_CHANNEL.Where(row => row.PK_UPPER_ENTITY == PK && !row.DR).ToList();
            List<Guid> pkchannels = new List<Guid>();
            foreach (KR_CHANNEL channel in lstChannel)
            {
                pkchannels.Add(channel.PK);
                channel.DR = true;
                channel.SLASTTIME = DateTime.Now;
                channel.SLASTUSER = LoginUser.User.SLOGINNAME;
            }

            //node02 设备自定义设置
            List<KR_DEVICE> lstDevice = db.KR_DEVICE.Where(row => pkchannels.Contains(row.PK_CHANNEL) && !row.DR).ToList();
            // A nullable list, so Contains can match the nullable PK_DEVICE column.
            List<Guid?> pkdevices = new List<Guid?>();
            foreach (KR_DEVICE device in lstDevice)
            {
                pkdevices.Add(device.PK);
                device.DR = true;
                device.SLASTTIME = DateTime.Now;
                device.SLASTUSER = LoginUser.User.SLOGINNAME;
            }

            //node02 变量连接设置
            var variables = db.KR_VARIABLE.Where(row => row.PK_DEVICE != null && pkdevices.Contains(row.PK_DEVICE) && !row.DR).ToList();
            foreach (KR_VARIABLE varia in variables)
            {
                varia.DR = true;
                varia.SLASTTIME = DateTime.Now;
                varia.SLASTUSER = LoginUser.User.SLOGINNAME;
            }

            int rslt = db.SaveChanges();
            return rslt;
        }

        /// <summary>
        /// 绑定公司
        /// </summary>
        /// <param name="upperEntityPK">实体PK</param>
        /// <param name="projectPK">绑定的项目，可空</param>
        /// <returns></returns>
        public int BindCompany(Guid upperEntityPK, Guid? projectPK = null)
        {
            // Binding needs an existing UNACTIVATED entity with a heartbeat status in Redis;
            // unlike ActivationUpper, it checks neither ActiveTime nor serials and leaves
            // SCOREINFO unchanged.
            KR_UPPER_ENTITY f = db.KR_UPPER_ENTITY.SingleOrDefault(row => row.PK == upperEntityPK);
            if (f == null)
            {
                throw new Exception("未找到可激活的iMRX设备, 请核对iMRX序列号是否输入正确！");
            }
            if (f.SUPPERSTATUS != KR_UPPER_ENTITY_STATUS.UNACTIVATED)
            {
                throw new Exception("设备状态错误，不能绑定！");
            }
            UpperStatus upperStatus = GetUpperStatusFromRedis(f.PK);
            if (upperStatus == null)
            {
                throw new Exception("检测到iMRX设备未连接云平台，无法使用激活服务");
            }

            // The company comes from the login user, and the folder below casts it to Guid, so a
            // user without a company fails there.
            f.PK_COMPANY = LoginUser.User.PK_COMPANY;
            f.PK_PROJECT = projectPK;
            f.SUPPERSTATUS = KR_UPPER_ENTITY_STATUS.LIMITEDPERIOD;
            f.DACTIVETIME = DateTime.Now;
            f.SLASTUSER = LoginUser.User.SLOGINNAME;
            f.SINPUTUSER = LoginUser.User.SLOGINNAME;

            //  新建初始目录
            KR_FOLDER folder = new KR_FOLDER()
            {
                SINPUTTIME = DateTime.Now,
                SINPUTUSER = LoginUser.User.SLOGINNAME,
                PK_PARENT = f.PK,
                PK_COMPANY = (Guid)f.PK_COMPANY,
                PK_PROJECT = f.PK_PROJECT,
                PK_UPPER_ENTITY = f.PK,
                PK_CHANNEL = null,
                PK_DEVICE = null,
                BISROLE = false,
                BISUSER = false,
                SFOLDERNAME = "默认",
                STYPE = FOLDER_STYPE.PAGE,
            };
            // The folder's parent is the entity itself, and it is typed as a page folder.
            db.KR_FOLDER.Add(folder);
            //  新建初始页面

            KR_PAGE page = new KR_PAGE();
            page.PK_UPPER_ENTITY = f.PK;
            page.SPAGECODE = "default";
            page.SPAGENAME = "默认页";
            page.SPAGETYPE = KR_PAGE_SPAGETYPE.INDEX;
            page.SLASTTIME = DateTime.Now;
            page.SLASTUSER = LoginUser.User.SLOGINNAME;
            page.BISINDEX = true;
            page.SINPUTUSER = LoginUser.User.SLOGINNAME;
            page.SINPUTTIME = DateTime.Now;
            // page.PK_FOLDER takes folder.PK before saving, so folder.PK must already be set when
            // the object is created.
            page.PK_FOLDER = folder.PK;
            db.KR_PAGE.Add(page);


            //  新建初始页面模板（来源于网关模板页，）
            KR_PAGE_CONTENT page_content = new KR_PAGE_CONTENT();
            // Content is copied from one fixed template row; a missing row makes the property
            // reads below throw.
            var tempPage = db.KR_PAGE_TEMPLATE_CONTENT.SingleOrDefault(row => row.PK == new Guid("0a84f5be-2f02-471e-b741-4fcdd93947c7"));

            // Page content shares its PK with the page, giving one content row per page.
            page_content.PK = page.PK;
            page_content.PK_UPPER_ENTITY = f.PK;
            page_content.SPAGECONTENT = tempPage.SPAGECONTENT;
            page_content.SRENDERDONEEVENTCODE = tempPage.SRENDERDONEEVENTCODE;
            page_content.SFUNCTIONCODE = tempPage.SFUNCTIONCODE;
            page_content.SINPUTUSER = LoginUser.User.SLOGINNAME;
            page_content.SINPUTTIME = DateTime.Now;
            page_content.SLASTTIME = DateTime.Now;
            page_content.SLASTUSER = LoginUser.User.SLOGINNAME;
            page_content.NHEIGHT = tempPage.NHEIGHT;
            page_content.NWIDTH = tempPage.NWIDTH;
            db.KR_PAGE_CONTENT.Add(page_content);



            // Entity, folder, page and content changes are written in one SaveChanges, and its row
            // count is returned.
            int i = db.SaveChanges();
            return i;
        }



        /// <summary>
        /// 查询公司下的运行时
        /// </summary>
        /// <param name="upperEntityPK">运行时PK</param>
        /// <param name="companyPK">公司PK</param>
        /// <returns></returns>
        public object GetByCompanyPK(Guid upperEntityPK, Guid companyPK)
        {
            // Matches only when the entity belongs to companyPK and is not soft-deleted; otherwise
            // null is returned.
            KR_UPPER_ENTITY f = db.KR_UPPER_ENTITY.SingleOrDefault(row => row.PK == upperEntityPK && row.PK_COMPANY == companyPK && !row.DR);
            if (f != null)
            {
                string codeinfo = EncryptHelper.DecodeCoreInfo(f.SCOREINFO);
                string info = "";
                if (codeinfo.Split('#').Length == 3)
                {
                    info = codeinfo.Split('#')[2];
                }
                f.SCOREINFO = info;
            }
            return f;
        }

        /// <summary>
        /// 从缓存中获取上位机状态
        /// </summary>
        /// <param name="pkupperentity"></param>
        /// <returns></returns>
        private UpperStatus GetUpperStatusFromRedis(Guid pkupperentity)
        {
            // Configuration is rebuilt from appsettings.json in the current directory on every
            // call; the file is optional, and a missing heartbeat_database_number converts to
            // database 0.
            IConfigurationRoot config = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", true, true).Build();
            string redisServer = config.GetSection("sessionstorge_redis_server").Value;
            int databaseNumber = Convert.ToInt32(config.GetSection("heartbeat_database_number").Value);
            RedisServer redis = new RedisServer(redisServer);
            // The heartbeat record is keyed by the entity PK string and holds a
            // protobuf-serialized UpperStatus; no record gives null, which callers treat as not
            // connected.
            byte[] data = redis.Get(databaseNumber, pkupperentity.ToString());
            if (data != null)
            {
                using (MemoryStream ms = new MemoryStream(data))
                {
                    UpperStatus status = Serializer.Deserialize<UpperStatus>(ms);
                    return status;
                }
            }
            else
            {
                return null;
            }
        }
    }
}
