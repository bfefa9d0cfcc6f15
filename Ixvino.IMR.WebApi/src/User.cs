/*
 * Serves user accounts (KR_USER) through BaseApi's db context and LoginUser: listing by company,
 * project, role or department, paging, editing, password changes, uniqueness checks, saving and
 * deleting. Reads skip rows whose DR is true, and deleting only sets DR plus the last-change time
 * and user. Deleting also clears user-role links through a UserRole helper, and GetListByWhere
 * collects roles through a Department helper. Each helper is given the current LoginUser before it
 * is used. Passwords are stored as the output of CommonMethod.GetPasswordMD5 and are compared in
 * that form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixvino.IMR.Model;
namespace Ixvino.IMR.WebApi
{
    /// <summary>
    /// 用户类
    /// </summary>
  public  class User : BaseApi
    {
        /// <summary>
        /// 获取公司用户列表（不含平台管理员，默认为当前公司）
        /// </summary>
        /// <returns></returns>
        public List<KR_USER> GetListByCompany(Guid? PK_Company = null)
        {
            // A null company falls back to the logged-in user's company, so callers get their own
            // company's users by default.
            if (!PK_Company.HasValue)
            {
                //获取所属公司
                PK_Company = LoginUser.User.PK_COMPANY;
            }
            // Platform-administrator users (STYPE PTGLY) are left out, and the newest input comes
            // first.
            var list = db.KR_USER.Where(row => row.DR != true 
                        && row.PK_COMPANY == PK_Company
                        && row.STYPE != KR_USER_STYPE.PTGLY)
                .OrderByDescending(row => row.SINPUTTIME).ToList();

            return list;
        }
        /// <summary>
        /// 获取列表
        /// </summary>
        /// <returns></returns>
        public List<KR_USER> GetList()
        {
            var list = db.KR_USER.Where(row => row.DR != true
                        ).OrderByDescending(row => row.SINPUTTIME).ToList();

            return list;
        }
        /// <summary>
        /// 分页查询
        /// </summary>
        /// <param name="pageIndex">页码</param>
        /// <param name="pageSize">每页数据量</param>
        /// <param name="pk_project">项目id</param>
        /// <returns></returns>
        public Object GetListByPage(int pageIndex, int pageSize = 10, Guid? pk_project = null)
        {
            // pageIndex is zero-based, so a page starts at row offset pageIndex * pageSize.
            var users = db.KR_USER.Where(row => row.DR != true).OrderByDescending(row => row.SINPUTTIME);
            if (pk_project != null)
            {
                // The project's user PKs are read into an array first. The base query is then
                // replaced by one limited to those PKs, with the same deleted filter and order.
                var pk_users = db.KR_USER_PROJECT.Where(row => row.PK_PROJECT == pk_project.Value).Select(row => row.PK_USER).ToArray();
                users = db.KR_USER.Where(row => row.DR != true && pk_users.Contains(row.PK)).OrderByDescending(row => row.SINPUTTIME);
            }
            // Total counts all matching rows, not just the rows on the page.
            int total = users.Count();

            List<KR_USER> list = new List<KR_USER>();
            // Example: with total 25, pageSize 10 and pageIndex 2, 25 > 20 holds, so rows 21 to 25
            // are returned. With total 20 the test fails, Rows is empty and Total is still 20.
            if (total > pageIndex * pageSize)
            {
                list = users.Skip(pageIndex * pageSize).Take(pageSize).ToList();
            }

            // An anonymous object carries the rows, the total and the page size together.
            return new
            {
                Rows = list,
                Total = total,
                PageSize = pageSize
            };
        }
        /// <summary>
        /// 查询条件
        /// </summary>
        /// <param name="pageIndex">页码</param>
        /// <param name="pageSize">每页数据量</param>
        /// <param name="pk_role">角色id</param>
        /// <param name="pk_department">部门id</param>
        /// <returns></returns>
        public Object GetListByWhere(int pageIndex, int pageSize = 10, Guid? pk_role = null,Guid? pk_department=null)
        {
            // Role PKs from the department and from the single role are combined. If neither
            // filter is given, the role list stays empty, no user-role rows match, and the result
            // is an empty page with Total 0.
            List<Guid> userPKs = new List<Guid>();
            List<Guid> rolePKs = new List<Guid>();
           

            if(pk_department!=null)
            {
                List<KR_ROLE> roles = new List<KR_ROLE>();
                //获取当前部门及所有子部门的角色pk
                Department department = new Department();
                department.TransmitLoginUser(LoginUser);
                // LoopGetRole adds roles into the passed list, which is read right after.
                department.LoopGetRole(pk_department.Value, roles);
                rolePKs.AddRange(roles.Select(r => r.PK));
            }
            if(pk_role!=null)
            {
                rolePKs.Add(pk_role.Value);
            }
            //获取这些权限的用户id
            userPKs = db.KR_USER_ROLE.Where(row => rolePKs.Contains(row.PK_ROLE)).Select(row => row.PK_USER).ToList();

            // A user who holds several of the collected roles appears only once, because the
            // filter is PK membership on KR_USER rather than a join.
            var users = db.KR_USER.Where(row => row.DR != true 
                                        && userPKs.Contains(row.PK))
                                        .OrderByDescending(row => row.SINPUTTIME);
            int total = users.Count();

            List<KR_USER> list = new List<KR_USER>();
            // Paging works as in GetListByPage: pageIndex is zero-based, and Rows is empty when
            // the offset reaches the total.
            if (total > pageIndex * pageSize)
            {
                list = users.Skip(pageIndex * pageSize).Take(pageSize).ToList();
            }

            return new
            {
                Rows = list,
                Total = total,
                PageSize = pageSize
            };
        }
        /// <summary>
        /// 根据用户姓名查询
        /// </summary>
        /// <param name="pk_company">公司的主键</param>
        /// <param name="susercode">用户姓名</param>
        /// <returns></returns>
        public KR_USER GetByCode(Guid pk_company, string susercode)
        {
            // Despite the parameter name, the match is on SUSERNAME within the given company.
            // SingleOrDefault returns null when no live row matches and throws when more than one
            // does.
            var user = db.KR_USER.SingleOrDefault(row => row.PK_COMPANY == pk_company && row.SUSERNAME == susercode && row.DR != true);
            return user;
        }
        /// <summary>
        /// 更改用户信息
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public KR_USER Edit(KR_USER user)
        {
            // Only live users can be edited. The checks run in order, so the first missing field
            // decides the message.
            KR_USER model = db.KR_USER.SingleOrDefault(row => row.PK == user.PK && row.DR != true);
            if (model == null)
            {
                throw new Exception("当前用户不存在！");
            }
            if (string.IsNullOrEmpty(user.SEMAIL))
            {
                throw new Exception("电子邮件不允许为空！");
            }
            if (string.IsNullOrEmpty(user.STEL))
            {
                throw new Exception("联系方式不允许为空！");
            }
            if (string.IsNullOrEmpty(user.SUSERNAME))
            {
                throw new Exception("用户姓名不能为空！");
            }

             // Only email, user name and phone are taken from the input. Login name, type,
             // password and the other fields stay as stored.
             model.SEMAIL = user.SEMAIL;
             model.SUSERNAME = user.SUSERNAME;
             model.STEL = user.STEL;
             model.SLASTTIME = DateTime.Now;
             model.SLASTUSER = LoginUser.User.SLOGINNAME;

            // When SaveChanges reports zero changed rows, an exception is thrown instead of
            // returning the model.
            if (db.SaveChanges() > 0)
            {
                return model;
            }
            else
            {
                throw new Exception("用户信息修改失败！");
            }
        }

        /// <summary>
        /// Changes a password after checking the old one. When PK is null, the logged-in user's PK
        /// is used. The stored hash must equal GetPasswordMD5 of oldPW, and only after that is an
        /// empty newPW rejected, so a wrong old password is reported before a missing new one.
        /// </summary>
        public KR_USER EditPassWord(string oldPW, string newPW, Guid? PK = null)
        {
            if (PK == null)
            {
                PK = LoginUser.User.PK;//获取Token中的用户id
            }
            KR_USER user = db.KR_USER.SingleOrDefault(row => row.PK == PK && row.DR != true);
            if (user == null)
            {
                throw new Exception("当前用户不存在！");
            }
            if(user.SPASSWORD != CommonMethod.GetPasswordMD5(oldPW))
            {
                throw new Exception("原始密码输入错误！");
            }
            if(string.IsNullOrEmpty(newPW))
            {
                throw new Exception("密码不允许为空");
            }
           
            // Only SPASSWORD changes here; the last-change time and user are not updated. The
            // returned entity carries the new hash.
            user.SPASSWORD=CommonMethod.GetPasswordMD5(newPW);
            
            int resunt = db.SaveChanges();
            return user;
        }

        /// <summary>
        /// 根据PK查询
        /// </summary>
        /// <param name="PK"></param>
        /// <returns></returns>
        public KR_USER GetByPK(Guid PK)
        {
            // A user whose DR is true counts as not found, and null is returned.
            var user = db.KR_USER.SingleOrDefault(row => row.PK == PK && row.DR != true);

            if (user != null)
            {
                //不显示密码
                user.SPASSWORD = "";
            }
            return user;
        }
        /// <summary>
        /// 新建实体
        /// </summary>
        /// <returns></returns>
        public KR_USER GetNew()
        {
            KR_USER user = new KR_USER();
            user.SINPUTTIME = DateTime.Now;
            user.SINPUTUSER = LoginUser.User.SLOGINNAME;
            // New users start active. Nothing is stored until Save or UpperSave is called.
            user.BISACTIVE = true;

            return user;
        }
        /// <summary>
        /// 批量删除
        /// </summary>
        /// <param name="PKs"></param>
        /// <returns></returns>
        public int BatchDelete(Guid[] PKs)
        {
            int result = 0;
            // A null or empty array does nothing and returns 0.
            if (PKs != null && PKs.Length > 0)
            {
                UserRole user_role = new UserRole();
                user_role.TransmitLoginUser(LoginUser);
                //删除用户
                var models = db.KR_USER.Where(row => row.DR != true && PKs.Contains(row.PK)).ToList();

                // Only live users among the PKs are flagged. PKs that do not exist or are already
                // deleted are skipped here.
                foreach (KR_USER model in models)
                {
                    model.DR = true;
                    model.SLASTTIME = DateTime.Now;
                    model.SLASTUSER = LoginUser.User.SLOGINNAME;
                }
                // Role links are removed for every passed PK before the single SaveChanges that
                // writes the flagged users. result is the count that SaveChanges reports.
                user_role.DeleteByRelationPK(PKs.ToList());
                result = db.SaveChanges();
            }
            return result;
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="PK"></param>
        /// <returns></returns>
        public int Delete(Guid PK)
        {
            int result = 0;
            // Unlike the other lookups, this one does not filter on DR, so an already deleted user
            // is matched and stamped again. An unknown PK returns 0 without touching roles.
            KR_USER model = db.KR_USER.SingleOrDefault(row => row.PK == PK);
            if (model != null)
            {
                model.DR = true;
                model.SLASTTIME = DateTime.Now;
                model.SLASTUSER = LoginUser.User.SLOGINNAME;

                //删除用户角色关系表
                UserRole user_role = new UserRole();
                user_role.TransmitLoginUser(LoginUser);
                user_role.DeleteByRelationPK(PK);

                result = db.SaveChanges();

            }

            return result;
        }
        /// <summary>
        /// 验证登录名
        /// </summary>
        /// <param name="SLOGINNAME"></param>
        /// <returns></returns>
        public string CheckLoginName(string SLOGINNAME)
        {
            // Returns an empty string when no live user has this login name, and throws when one
            // does. Deleted users do not count, so their login names can be reused.
            if (!db.KR_USER.Any(row => row.SLOGINNAME == SLOGINNAME && row.DR != true))
                return "";
            else
                throw new Exception("登陆名已存在");
        }
        /// <summary>
        /// 验证姓名
        /// </summary>
        /// <param name="SUSERNAME"></param>
        /// <returns></returns>
        public string CheckUserName(string SUSERNAME)
        {
            // CheckUserName, CheckTel and CheckEmail follow the same pattern on their own field
            // with exact matching. None of them excludes a user's own PK, so checking an existing
            // user's unchanged value throws.
            if (!db.KR_USER.Any(row => row.SUSERNAME == SUSERNAME && row.DR != true))
                return "";
            else
                throw new Exception("用户名已存在");
        }
        /// <summary>
        /// 验证电话
        /// </summary>
        /// <param name="STEL"></param>
        /// <returns></returns>
        public string CheckTel(string STEL)
        {
            if (!db.KR_USER.Any(row => row.STEL == STEL && row.DR != true))
                return "";
            else
                throw new Exception("电话已存在");
        }
        /// <summary>
        /// 验证邮箱
        /// </summary>
        /// <param name="SEMAIL"></param>
        /// <returns></returns>
        public string CheckEmail(string SEMAIL)
        {
            if (!db.KR_USER.Any(row => row.SEMAIL == SEMAIL && row.DR != true))
                return "";
            else
                throw new Exception("邮箱已存在");
        }
        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public KR_USER Save(KR_USER user)
        {
            // User name and login name are required. The login name must not belong to another
            // live user; the user's own row and deleted rows are ignored in that check.
            if (string.IsNullOrEmpty(user.SUSERNAME))
            {
                throw new Exception("用户名不允许为空");
            }
            if (string.IsNullOrEmpty(user.SLOGINNAME))
            {
                throw new Exception("登录名不允许为空");
            }
            //验证用户登录名是否重复（排除自己）
            if (db.KR_USER.Any(row => row.SLOGINNAME ==user.SLOGINNAME && row.PK != user.PK && row.DR != true))
            {
                throw new Exception(string.Format("登录名 {0} 已经存在", user.SLOGINNAME));
            }

            // No live row with this PK means create. A plain password is then required and is
            // hashed before the entity is added, and the added object is returned.
            KR_USER model = db.KR_USER.SingleOrDefault(row => row.PK == user.PK && row.DR != true);
            if (model == null)
            {
                if (string.IsNullOrEmpty(user.SPASSWORD))
                {
                    throw new Exception("密码不允许为空");
                }
                user.SPASSWORD = CommonMethod.GetPasswordMD5(user.SPASSWORD);//默认加密密码
                
                user.STYPE = user.STYPE;
                db.KR_USER.Add(user);

                model = user;
            }
            else
            {
                // The update copies the editable fields but never SPASSWORD, so a stored password
                // is not changed by Save. Input time and input user stay as stored.
                model.PK_COMPANY = user.PK_COMPANY;
                model.STYPE = user.STYPE;
                model.BISACTIVE = user.BISACTIVE;
                model.SEMAIL = user.SEMAIL;
                model.SUSERNAME = user.SUSERNAME;
                model.SLOGINNAME = user.SLOGINNAME;
                model.STEL = user.STEL;
                model.SMEMO = user.SMEMO;
                model.SLASTTIME = DateTime.Now;
                model.SLASTUSER = LoginUser.User.SLOGINNAME;
            }

            int result = db.SaveChanges();

            return model;
        }

        /// <summary>
        /// 厂商保存
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public KR_USER UpperSave(KR_USER user,Guid? pk_project=null)
        {
            // Unlike Save, email is required here rather than user name. The login-name uniqueness
            // check works the same way.
            if (string.IsNullOrEmpty(user.SEMAIL))
            {
                throw new Exception("电子邮件不允许为空");
            }
            if (string.IsNullOrEmpty(user.SLOGINNAME))
            {
                throw new Exception("登录名不允许为空");
            }
            //验证用户登录名是否重复（排除自己）
            if (db.KR_USER.Any(row => row.SLOGINNAME == user.SLOGINNAME && row.PK != user.PK && row.DR != true))
            {
                throw new Exception(string.Format("登录名 {0} 已经存在", user.SLOGINNAME));
            }

            KR_USER model = db.KR_USER.SingleOrDefault(row => row.PK == user.PK && row.DR != true);
            if (model == null)
            {
                if (string.IsNullOrEmpty(user.SPASSWORD))
                {
                    throw new Exception("密码不允许为空");
                }
                user.SPASSWORD = CommonMethod.GetPasswordMD5(user.SPASSWORD);//默认加密密码

                // Accounts created here always get type UPPER, whatever the input holds.
                user.STYPE = KR_USER_STYPE.UPPER;
                db.KR_USER.Add(user);
                //保存厂商和项目的关系
                if (pk_project.HasValue)
                {
                    // The project link is written only on create. It uses the PK that the incoming
                    // user already carries and is stored by the same SaveChanges as the user.
                    db.KR_USER_PROJECT.Add(new KR_USER_PROJECT
                    {
                        PK_USER = user.PK,
                        SINPUTTIME = DateTime.Now,
                        SINPUTUSER = LoginUser.User.SLOGINNAME,
                        PK_PROJECT = pk_project.Value,
                        PK=Guid.NewGuid()
                    });
                }

                model = user;
            }
            else
            {
                // On update, STYPE is copied from the input rather than forced to UPPER, and no
                // project link is added.
                model.PK_COMPANY = user.PK_COMPANY;
                model.STYPE = user.STYPE;
                model.BISACTIVE = user.BISACTIVE;
                model.SEMAIL = user.SEMAIL;
                model.SUSERNAME = user.SUSERNAME;
                model.SLOGINNAME = user.SLOGINNAME;
                // An empty password keeps the stored hash, and a non-empty one replaces it with
                // its hash.
                if (!string.IsNullOrEmpty(user.SPASSWORD))
                {
                    model.SPASSWORD = CommonMethod.GetPasswordMD5(user.SPASSWORD);
                }
                model.STEL = user.STEL;
                model.SMEMO = user.SMEMO;
                model.SLASTTIME = DateTime.Now;
                model.SLASTUSER = LoginUser.User.SLOGINNAME;
            }

            int result = db.SaveChanges();

            return model;
        }
    }
}
