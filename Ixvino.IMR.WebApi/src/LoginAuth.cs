/*
 * Signs a user in by name and password and gathers the user's company, projects, roles, powers and
 * departments into a LoginUser whose PK is a fresh session Guid. AuthToken later finds a login by
 * that Guid through IMRCache. Every lookup skips rows whose DR flag is set.
 */
using Ixvino.IMR.Model;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;

namespace Ixvino.IMR.WebApi
{
    public partial class Login
    {
        /// <summary>
        /// 登录：校验用户名密码，返回LoginUser（PK为新的SessionID）
        /// </summary>
        public LoginUser Auth(string SLOGINNAME, string SPASSWORD)
        {
            // SingleOrDefault throws if two active rows share the login name.
            var user = db.KR_USER.SingleOrDefault(row => row.SLOGINNAME == SLOGINNAME && !row.DR);
            // An unknown name and a wrong password give the same message.
            if (user == null || SPASSWORD == null || user.SPASSWORD != CommonMethod.GetPasswordMD5(SPASSWORD))
                throw new Exception("用户名或密码错误");
            if (!user.BISACTIVE)
                throw new Exception("用户已停用");
            user.SLASTLOGINTIME = DateTime.Now;
            db.SaveChanges();
            // The login time is saved first, then the entity is detached, so clearing the password
            // afterwards is never written back by a later SaveChanges.
            db.Entry(user).State = EntityState.Detached;
            user.SPASSWORD = null;

            // This stays an unexecuted query and is used inside the project query below.
            var pkprojects = db.KR_USER_PROJECT.Where(row => row.PK_USER == user.PK && !row.DR).Select(row => row.PK_PROJECT);
            var roles = db.KR_ROLE.Where(row => !row.DR && db.KR_USER_ROLE.Any(ur => ur.PK_USER == user.PK && ur.PK_ROLE == row.PK && !ur.DR)).ToArray();
            var pkroles = roles.Select(row => row.PK).ToArray();
            // Departments come only from roles that have PK_DEPARTMENT set.
            var pkdepartments = roles.Where(row => row.PK_DEPARTMENT.HasValue).Select(row => row.PK_DEPARTMENT.Value).ToArray();
            return new LoginUser()
            {
                PK = Guid.NewGuid(),
                User = user,
                Company = db.KR_COMPANY.SingleOrDefault(row => row.PK == user.PK_COMPANY && !row.DR),
                Projects = db.KR_PROJECT.Where(row => !row.DR && pkprojects.Contains(row.PK)).ToArray(),
                Roles = roles,
                Powers = db.KR_POWER.Where(row => !row.DR && db.KR_ROLE_POWER.Any(rp => pkroles.Contains(rp.PK_ROLE) && rp.PK_POWER == row.PK && !rp.DR))
                    .Select(row => new PowerModel() { PowerName = row.SPOWERNAME, PowerCode = row.SPOWERCODE }).ToArray(),
                Departments = db.KR_DEPARTMENT.Where(row => !row.DR && pkdepartments.Contains(row.PK))
                    .Select(row => new DepartmentModel() { PK = row.PK, SDEPARTMENTCODE = row.SDEPARTMENTCODE, SDEPARTMENTNAME = row.SDEPARTMENTNAME, SINPUTTIME = row.SINPUTTIME }).ToArray(),
                Upper_Entity = db.KR_UPPER_ENTITY.FirstOrDefault(row => row.PK_COMPANY == user.PK_COMPANY && !row.DR),
                LastActiveTime = DateTime.Now
            };
        }

        /// <summary>
        /// token登录：token为之前Auth返回且仍有效的SessionID
        /// </summary>
        public LoginUser AuthToken(string USERTOKEN)
        {
            // A token that is not a Guid, or whose cache entry is missing, ends in the same "login
            // expired" error.
            byte[] buffer = Guid.TryParse(USERTOKEN, out Guid sessionid) ? (byte[])IMRCache.GetValue(sessionid.ToString()) : null;
            if (buffer == null)
                throw new Exception("登录已失效");
            return GetLoginUserFromBuffer(buffer);
        }
    }
}
