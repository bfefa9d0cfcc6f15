/*
 * Handles account sign-up and session packing for the Login API through the shared db context. The
 * check methods each test one user field against rows whose DR flag is false and throw on a match.
 * StoreSMSCode saves a phone code that NewRegister later reads back, so it must run first. Both
 * register paths validate input, stage a company, a user and, when any KR_UPPER row exists, a free
 * upgrade-package entity, write them with one SaveChanges and return what Auth gives for the new
 * login. The buffer methods turn a LoginUser to and from protobuf bytes, and Verification matches
 * decoded core info against this machine's serial numbers.
 */
using Ixvino.IMR.Model;
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;

namespace Ixvino.IMR.WebApi
{
    public partial class Login : BaseApi
    {
        /// <summary>
        /// Adds one row per call and overwrites nothing, so NewRegister tells codes for the same
        /// phone apart by SINPUTTIME and uses only the newest.
        /// </summary>
        public string StoreSMSCode(string PHONE, string code)
        {
            var model = new KR_SMS()
            {
                PHONE = PHONE,
                SMSCODE = code
            };
            db.KR_SMS.Add(model);
            db.SaveChanges();
            return "ok";
        }
        public string CheckLoginName(string SLOGINNAME)
        {
            // Returns an empty string when no live user has this login name and throws otherwise;
            // CheckPhoneNumber, CheckUserName and CheckEmail follow the same pattern on STEL,
            // SUSERNAME and SEMAIL.
            var count = db.KR_USER.Count(row => row.SLOGINNAME == SLOGINNAME && !row.DR);
            if (count == 0)
                return "";
            else
                throw new Exception("用户名已注册");
        }

        public string CheckPhoneNumber(string PHONENUMBER)
        {
            var count = db.KR_USER.Count(row => row.STEL == PHONENUMBER && !row.DR);
            if (count == 0)
                return "";
            else
                throw new Exception("手机号已注册");
        }

        public string CheckUserName(string SUSERNAME)
        {
            var count = db.KR_USER.Count(row => row.SUSERNAME == SUSERNAME && !row.DR);
            if (count == 0)
                return "";
            else
                throw new Exception("用户名已存在");
        }

        public string CheckEmail(string SEMAIL)
        {
            var count = db.KR_USER.Count(row => row.SEMAIL == SEMAIL && !row.DR);
            if (count == 0)
                return "";
            else
                throw new Exception("邮箱已存在");
        }

        public LoginUser Register(
            string SUSERNAME,string SEMAIL,string STEL,
            string SLOGINNAME,string SPASSWORD,string SPASSWORD_RE
            )
        {
            // Both passwords null fail on the null test and one null fails the mismatch test;
            // matching empty strings pass, since only null is tested here.
            if (SPASSWORD != SPASSWORD_RE || SPASSWORD == null || SPASSWORD_RE==null)
            {
                throw new Exception("密码不一致或为空");
            }
            if (string.IsNullOrEmpty(SUSERNAME))
            {
                throw new Exception("用户名不允许为空");
            }
            if (string.IsNullOrEmpty(SEMAIL))
            {
                throw new Exception("电子邮件不允许为空");
            }

            if (string.IsNullOrEmpty(SLOGINNAME))
            {
                throw new Exception("登录名不允许为空");
            }

            // The user name doubles as company name and contact, and the short name is empty, so
            // its spelling field is built from an empty string.
            string companyName = SUSERNAME;
            string companyShortName = "";
            KR_COMPANY p_company = new KR_COMPANY();
            p_company.SCOMPANYNAME = companyName;
            p_company.SCONTACT = SUSERNAME;
            p_company.SINPUTTIME = DateTime.Now;
            p_company.SINPUTUSER = SLOGINNAME;
            p_company.STEL = STEL;
            p_company.SSHORTNAME = companyShortName;
            p_company.SNAMESPELL = CommonMethod.GetSpell(companyName);
            p_company.SSHORTSPELL = CommonMethod.GetSpell(companyShortName);
            db.KR_COMPANY.Add(p_company); //创建公司


            // SingleOrDefault throws if more than one live user already has this login name; zero
            // rows is the only case that goes on to create the user.
            var p_user = db.KR_USER.SingleOrDefault(row => row.SLOGINNAME == SLOGINNAME && !row.DR);
            if (p_user == null) //创建用户
            {
                p_user = new KR_USER();
                p_user.BISACTIVE = true;
                // Links the user to the company staged above through its PK; both rows are written
                // by the same SaveChanges below.
                p_user.PK_COMPANY = p_company.PK;
                p_user.SEMAIL = SEMAIL;
                p_user.SINPUTTIME = DateTime.Now;
                p_user.SINPUTUSER = SLOGINNAME;
                p_user.SPASSWORD = CommonMethod.GetPasswordMD5(SPASSWORD);
                p_user.STEL = STEL;
                p_user.STYPE = KR_USER_STYPE.LxUser;
                p_user.SUSERNAME = SUSERNAME;
                p_user.SLOGINNAME = SLOGINNAME;
                db.KR_USER.Add(p_user);
            }
            else
            {
                // Thrown before SaveChanges, so the company staged above is not written by this
                // call.
                throw new Exception(string.Format("登录名 {0} 已经存在", SLOGINNAME));
            }
            
            

            // Without an ordering, FirstOrDefault takes whichever KR_UPPER row the database
            // returns first; with no rows the account gets no package entity.
            var upper = db.KR_UPPER.FirstOrDefault();
            if (upper != null)
            {
                var entity = new KR_UPPER_ENTITY();
                entity.DBUYTIME = DateTime.Now;
                entity.NPRICE = 0;
                entity.PK = Guid.NewGuid();
                entity.PK_COMPANY = p_company.PK;
                entity.PK_UPPER = upper.PK;
                // The code is the package's code plus a fixed suffix, e.g. "A100" becomes
                // "A100-000001", so every account registered against the same package gets the
                // same code.
                entity.SUPPERCODE = upper.SUPPERCODE + "-000001";
                entity.SUPPERMODEL = upper.SUPPERMODEL;
                entity.SUPPERNAME = upper.SUPPERMODEL;
                entity.SINPUTTIME = DateTime.Now;
                entity.SINPUTUSER = p_user.SLOGINNAME;
                db.KR_UPPER_ENTITY.Add(entity);
            }

            // EF Core writes all staged rows in one transaction, so a failure here leaves none of
            // them stored.
            var r = db.SaveChanges();

            // Auth receives the plain password, not the MD5 value stored on the user above.
            return Auth(SLOGINNAME, SPASSWORD);
        }

        /// <summary>
        /// 使用手机短信 注册
        /// </summary>
        /// <param name="STEL"></param>
        /// <param name="SLOGINNAME"></param>
        /// <param name="SPASSWORD"></param>
        /// <param name="SPASSWORD_RE"></param>
        /// <param name="SMSCODE"></param>
        /// <returns></returns>
        public LoginUser NewRegister(
            string STEL,
            string SLOGINNAME, string SPASSWORD, string SPASSWORD_RE,
            string SMSCODE
            )
        {
            if (SPASSWORD != SPASSWORD_RE || SPASSWORD == null || SPASSWORD_RE == null)
            {
                throw new Exception("密码不一致或为空");
            }
            
            if (string.IsNullOrEmpty(SLOGINNAME))
            {
                throw new Exception("登录名不允许为空");
            }
            if (string.IsNullOrEmpty(STEL))
            {
                throw new Exception("手机号不允许为空");
            }
            if (string.IsNullOrEmpty(SMSCODE))
            {
                throw new Exception("短信验证码不允许为空");
            }

            // Unlike Register, this path requires the phone number and rejects it if it already
            // belongs to a live user.
            var list_users = db.KR_USER.Where(row => row.STEL == STEL && !row.DR).ToList();
            if(list_users.Count>0)
            {
                throw new Exception("手机号重复");
            }

            // Rows come newest first, so index 0 is the latest code sent to this phone and older
            // codes are never accepted.
            var list_sms = db.KR_SMS.Where(row => row.PHONE == STEL).OrderByDescending(row => row.SINPUTTIME).ToList();
            if (list_sms.Count == 0)
            {
                throw new Exception("没有找到短信验证码");
            }
            // A code stored at 10:00 passes at 10:04:59, about 4.98 minutes later, and fails from
            // 10:05 on, where the difference reaches 5.
            if((DateTime.Now-list_sms[0].SINPUTTIME).TotalMinutes>=5)
            {
                throw new Exception("已超时 验证码有效期5分钟");
            }
            if(SMSCODE!=list_sms[0].SMSCODE)
            {
                throw new Exception("短信输入有误");
            }

            // This path takes no user name, so the company name, short name and user name are all
            // empty strings; SRTLIMIT is set to 1 only on this path.
            string companyName = "";
            string companyShortName = "";
            KR_COMPANY p_company = new KR_COMPANY();
            p_company.SCOMPANYNAME = companyName;
            p_company.SCONTACT = SLOGINNAME;
            p_company.SINPUTTIME = DateTime.Now;
            p_company.SINPUTUSER = SLOGINNAME;
            p_company.STEL = STEL;
            p_company.SSHORTNAME = companyShortName;
            p_company.SNAMESPELL = CommonMethod.GetSpell(companyName);
            p_company.SSHORTSPELL = CommonMethod.GetSpell(companyShortName);
            p_company.SRTLIMIT = 1;
            db.KR_COMPANY.Add(p_company); //创建公司


            var p_user = db.KR_USER.SingleOrDefault(row => row.SLOGINNAME == SLOGINNAME && !row.DR);
            if (p_user == null) //创建用户
            {
                p_user = new KR_USER();
                p_user.BISACTIVE = true;
                p_user.PK_COMPANY = p_company.PK;
                p_user.SINPUTTIME = DateTime.Now;
                p_user.SINPUTUSER = SLOGINNAME;
                p_user.SPASSWORD = CommonMethod.GetPasswordMD5(SPASSWORD);
                p_user.STEL = STEL;
                p_user.STYPE = KR_USER_STYPE.LxUser;
                p_user.SUSERNAME = "";
                p_user.SLOGINNAME = SLOGINNAME;
                db.KR_USER.Add(p_user);
            }
            else
            {
                throw new Exception(string.Format("登录名 {0} 已经存在", SLOGINNAME));
            }



            // Same package step as in Register: only the first KR_UPPER row is used, and the code
            // gets the fixed suffix.
            var upper = db.KR_UPPER.FirstOrDefault();
            if (upper != null)
            {
                var entity = new KR_UPPER_ENTITY();
                entity.DBUYTIME = DateTime.Now;
                entity.NPRICE = 0;
                entity.PK = Guid.NewGuid();
                entity.PK_COMPANY = p_company.PK;
                entity.PK_UPPER = upper.PK;
                entity.SUPPERCODE = upper.SUPPERCODE + "-000001";
                entity.SUPPERMODEL = upper.SUPPERMODEL;
                entity.SUPPERNAME = upper.SUPPERMODEL;
                entity.SINPUTTIME = DateTime.Now;
                entity.SINPUTUSER = p_user.SLOGINNAME;
                db.KR_UPPER_ENTITY.Add(entity);
            }

            var r = db.SaveChanges();

            return Auth(SLOGINNAME, SPASSWORD);
        }

        /// <summary>
        /// 将当前的LoginUser设置为最新的Buffer
        /// </summary>
        /// <param name="loginuser"></param>
        /// <returns></returns>
        public byte[] RenewLoginUserBuffer(LoginUser loginuser, KR_USER user = null, KR_COMPANY company = null, KR_PROJECT[] projects = null, KR_ROLE[] roles = null,KR_UPPER_ENTITY upper=null)
        {
            // Each non-null argument replaces the matching part of the given LoginUser in place
            // before serializing; null arguments keep the current value, and the caller's object
            // carries the update too.
            var mem = new MemoryStream();
            if (user != null) //人员信息重建
            {
                loginuser.User = user;
            }
            if (company != null) //公司信息重建
            {
                loginuser.Company = company;
            }

            if (projects != null) //项目信息重建
            {
                loginuser.Projects = projects;
            }

            if (roles != null) //角色信息重建
            {
                loginuser.Roles = roles;
            }

            if (upper != null) //升级包信息重建
            {
                loginuser.Upper_Entity = upper;
            }


            ProtoBuf.Serializer.Serialize(mem, loginuser);
            // ToArray copies the bytes out, so the returned array stays usable after the stream is
            // disposed.
            var result = mem.ToArray();
            mem.Dispose();
            return result;
        }
        /// <summary>
        /// 获取Buffer
        /// </summary>
        /// <param name="loginuser"></param>
        /// <returns></returns>
        public byte[] GetLoginUserBuffer(LoginUser loginuser)
        {
            var mem = new MemoryStream();
            ProtoBuf.Serializer.Serialize(mem, loginuser);
            var result = mem.ToArray();
            mem.Dispose();
            return result;
        }
        /// <summary>
        /// 从Buffer获取LoginUser
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public LoginUser GetLoginUserFromBuffer(byte[] buffer)
        {
            // Reverses GetLoginUserBuffer and RenewLoginUserBuffer; the buffer must hold a
            // serialized LoginUser.
            var mem = new MemoryStream(buffer);
            var loginuser = ProtoBuf.Serializer.Deserialize<LoginUser>(mem);
            mem.Dispose();
            return loginuser;
        }

        /// <summary>
        /// 升级包校验
        /// </summary>
        /// <param name="upper"></param>
        /// <returns></returns>
        public static Boolean  Verification(KR_UPPER_ENTITY upper)
        {
            // Starts false, so every path that does not reach a successful comparison returns
            // false.
            var result = false;
            // If either machine serial number is unknown, the check fails before the cache or the
            // package is read.
            if (string.IsNullOrEmpty(UpperStatusMessage.Instance.CPUSerialNumber)||
                string.IsNullOrEmpty(UpperStatusMessage.Instance.BIOSSerialNumber))
                return result;

            var scoreInfo = "";
            // A cached value takes precedence over the upper argument, which is only read when the
            // cache holds nothing.
            scoreInfo = (string)IMRCache.GetValue("VerificationInfo");


            if (string.IsNullOrEmpty(scoreInfo))
            {
                try
                {
                    // Only a package with a non-empty PK and Valid status supplies core info,
                    // which is cached under VerificationInfo with 3600 passed as the third
                    // argument so later calls reuse it; a null SUPPERSTATUS throws here and lands
                    // in the catch.
                    if(upper!=null && Guid.Empty != upper.PK && upper.SUPPERSTATUS.Equals(KR_UPPER_ENTITY_STATUS.Valid))
                    {
                        scoreInfo = upper.SCOREINFO;
                        IMRCache.SetValue("VerificationInfo", scoreInfo,3600);
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and result stays false; scoreInfo is still empty, so the
                    // decode step below is skipped.
                    LogHelper.Error(ex, "系统校验异常！");
                    result=  false;
                }
            }
            if (!string.IsNullOrEmpty(scoreInfo))
            {
                var deScoreInfo = EncryptHelper.DecodeCoreInfo(scoreInfo);
                // The decoded text is split on '#': two parts must equal the CPU and BIOS serial
                // numbers in that order, three parts add an expiry time, and any other count
                // leaves the result false.
                var deScoreInfos = deScoreInfo.Split('#');
                if (deScoreInfos.Length == 2)
                {
                    result = deScoreInfos[0].Equals(UpperStatusMessage.Instance.CPUSerialNumber) &&
                            deScoreInfos[1].Equals(UpperStatusMessage.Instance.BIOSSerialNumber);
                }
                else if (deScoreInfos.Length == 3)
                {
                    result = deScoreInfos[0].Equals(UpperStatusMessage.Instance.CPUSerialNumber) &&
                            deScoreInfos[1].Equals(UpperStatusMessage.Instance.BIOSSerialNumber);
                    // The third part must parse as a DateTime later than now; a matching CPU#BIOS
                    // pair whose third part does not parse still returns false.
                    if (DateTime.TryParse(deScoreInfos[2], out DateTime li_time))
                    {
                        result = result & DateTime.Compare(li_time, DateTime.Now) > 0;
                    }
                    else
                    {
                        result = false;
                    }
                }
            }
            return result;
        }
    }
}
