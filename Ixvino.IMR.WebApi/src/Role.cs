/*
 * Manages role records with soft deletion. Rows are never removed: their DR flag is set, and the
 * last-change time and login name are stamped. Reads leave out rows with DR set. Deleting roles,
 * whether one, a batch or by department, also marks the role's power links and user-role links. It
 * does this through separate RolePower and UserRole instances that are handed the current login
 * user before use, then saves the role changes.
 */
namespace Ixvino.IMR.WebApi
{
    using Ixvino.IMR.Helper;
    using Ixvino.IMR.Model;
    using Ixvino.IMR.Protocol.Interface;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class Role : BaseApi
    {
        public List<KR_ROLE> GetList()
        {
            // Only live rows are returned, oldest input time first.
            var result = db.KR_ROLE.Where(row => !row.DR)
                .OrderBy(row => row.SINPUTTIME).ToList();
            return result;
        }

        public KR_ROLE GetByCode(Guid pk_project, string srolecode)
        {
            // SingleOrDefault returns null when no live role in the project has this code, and
            // throws if two live roles share it.
            var result = db.KR_ROLE.Where(row => row.PK_PROJECT == pk_project && row.SROLECODE == srolecode && !row.DR).SingleOrDefault();
            return result;
        }

        public KR_ROLE GetNew()
        {
            KR_ROLE result = new KR_ROLE();
            // Only the creation stamps are filled here; every other field is left for the caller
            // to set.
            result.SINPUTTIME = DateTime.Now;
            result.SINPUTUSER = LoginUser.User.SLOGINNAME;
            return result;
        }


        public KR_ROLE Save(KR_ROLE role)
        {
            // A PK that matches no live row, including a soft-deleted one, makes the passed object
            // be inserted as it is. Otherwise the listed fields are copied onto the tracked row
            // and the change stamp is set.
            var target = db.KR_ROLE.Where(row => row.PK == role.PK && !row.DR).SingleOrDefault();
            if (target == null)
            {
                db.KR_ROLE.Add(role);
                target = role;
            }
            else
            {
                target.PK_COMPANY = role.PK_COMPANY;
                target.PK_PROJECT = role.PK_PROJECT;
                target.SROLECODE = role.SROLECODE;
                target.SROLENAME = role.SROLENAME;
                target.SMEMO = role.SMEMO;
                target.SLASTTIME = DateTime.Now;
                target.SLASTUSER = LoginUser.User.SLOGINNAME;
                target.PK_DEPARTMENT = role.PK_DEPARTMENT;
            }
            int l = db.SaveChanges();
            return target;
        }

        /// <summary>
        /// 删除单个角色
        /// </summary>
        /// <param name="PK"></param>
        /// <returns></returns>
        public int Delete(Guid PK)
        {
            int result = 0;
            var target = db.KR_ROLE.SingleOrDefault(row => row.PK == PK && !row.DR);
            if (target != null)
            {
                target.DR = true;
                target.SLASTTIME = DateTime.Now;
                target.SLASTUSER = LoginUser.User.SLOGINNAME;

                RolePower rolePowerApi = new RolePower();
                // The helper APIs get this login user so their change stamps name the same person
                // as the role's.
                rolePowerApi.TransmitLoginUser(this.LoginUser);
                //删除和角色相关的角色权限表信息
                rolePowerApi.DeleteByRelationPK(PK);

                UserRole userRoleApi = new UserRole();
                userRoleApi.TransmitLoginUser(this.LoginUser);
                //删除和角色相关的用户角色表信息
                userRoleApi.DeleteByRelationPK(PK);

                result = db.SaveChanges();
            }
            return result;
        }

        /// <summary>
        /// 批量删除角色
        /// </summary>
        /// <param name="PKs"></param>
        /// <returns></returns>
        public int BatchDelete(Guid[] PKs)
        {
            int result = 0;
            // PKs that are missing or already deleted are skipped, so the count is the roles
            // actually marked; three PKs with one already deleted returns 2.
            var targetList = db.KR_ROLE.Where(row => PKs.Contains(row.PK) && !row.DR).ToList();
            if (targetList != null && targetList.Count > 0)
            {
                DeleteByRoles(targetList);
                result = targetList.Count;
            }
            return result;
        }

        /// <summary>
        /// 根据单位部门删除和部门关联的角色,以及角色相关的权限信息,人员角色信息
        /// </summary>
        /// <param name="pk_department"></param>
        public void DeleteByDepartmentPK(Guid pk_department)
        {
            var targetList = db.KR_ROLE.Where(row => row.PK_DEPARTMENT == pk_department && !row.DR).ToList();
            if (targetList != null && targetList.Count > 0)
            {
                DeleteByRoles(targetList);
            }
        }


        public void DeleteByRoles(List<KR_ROLE> models)
        {
            // The PKs are collected so each link table is cleared with one query rather than one
            // per role.
            List<Guid> pks=new List<Guid>();
            foreach (var m in models)
            {
                m.DR = true;
                m.SLASTTIME = DateTime.Now;
                m.SLASTUSER = LoginUser.User.SLOGINNAME;
                pks.Add(m.PK);
            }

            RolePower rolePowerApi = new RolePower();
            rolePowerApi.TransmitLoginUser(this.LoginUser);
            //删除和角色相关的角色权限表信息
            rolePowerApi.DeleteByRelationPK(pks);

            UserRole userRoleApi = new UserRole();
            userRoleApi.TransmitLoginUser(this.LoginUser);
            //删除和角色相关的用户角色表信息
            userRoleApi.DeleteByRelationPK(pks);
            db.SaveChanges();
        }
    }
}
