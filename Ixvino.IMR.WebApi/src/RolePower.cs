/*
 * Keeps the links between roles and powers and soft-deletes them by setting DR and stamping the
 * change time and user. Saving a role's powers replaces its whole set: that role's live links are
 * marked first, then one new link is added per power. The delete methods match a key against
 * either the role column or the power column. So the same call clears links when a role is removed
 * and when a power is removed.
 */
namespace Ixvino.IMR.WebApi
{
    using Ixvino.IMR.Helper;
    using Ixvino.IMR.Model;
    using Ixvino.IMR.Protocol.Interface;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class RolePower : BaseApi
    {
        public List<KR_ROLE_POWER> GetListByRole(Guid pk_role)
        {
            // Only live links are returned, newest first.
            var result = db.KR_ROLE_POWER.Where(
            row => !row.DR
            && row.PK_ROLE == pk_role
            )
            .OrderByDescending(row => row.SINPUTTIME).ToList();
            return result;
        }
        
        public KR_ROLE_POWER GetNew()
        {
            KR_ROLE_POWER result = new KR_ROLE_POWER();
            result.SINPUTTIME = DateTime.Now;
            result.SINPUTUSER = LoginUser.User.SLOGINNAME;
            return result;
        }


        public List<KR_ROLE_POWER> Save(List<KR_POWER> powerList, Guid pk_role)
        {
            //先删除已有的
            this.DeleteByRelationPK(pk_role);

            List<KR_ROLE_POWER> result = new List<KR_ROLE_POWER>();
            // A null or empty list still clears the role's existing links, leaving the role with
            // no powers.
            if (powerList != null && powerList.Count > 0)
            {
                foreach (KR_POWER pm in powerList)
                {
                    // GetNew supplies the creation stamps, and each power becomes its own link
                    // row.
                    KR_ROLE_POWER item = this.GetNew();
                    item.PK_POWER = pm.PK;
                    item.PK_ROLE = pk_role;
                    db.KR_ROLE_POWER.Add(item);
                    result.Add(item);
                }
            }
            int l = db.SaveChanges();
            return result;
        }

        /// <summary>
        /// 根据PK删除角色权限和权限角色的关联表
        /// </summary>
        /// <param name="pk"></param>
        public void DeleteByRelationPK(Guid pk)
        {
            var targetList = db.KR_ROLE_POWER.Where(
                row => (row.PK_ROLE == pk || row.PK_POWER == pk)
                && !row.DR)
               .ToList();

            foreach (var m in targetList)
            {
                m.DR = true;
                m.SLASTTIME = DateTime.Now;
                m.SLASTUSER = LoginUser.User.SLOGINNAME;
            }
            db.SaveChanges();
        }

        /// <summary>
        /// 根据PK删除角色权限和权限角色的关联表
        /// </summary>
        /// <param name="pks"></param>
        public void DeleteByRelationPK(List<Guid> pks)
        {
            // An empty key list matches no rows, so nothing is marked before the save.
            var targetList = db.KR_ROLE_POWER.Where(
                row =>!row.DR && (pks.Contains(row.PK_ROLE)||pks.Contains(row.PK_POWER)))
               .ToList();

            foreach (var m in targetList)
            {
                m.DR = true;
                m.SLASTTIME = DateTime.Now;
                m.SLASTUSER = LoginUser.User.SLOGINNAME;
            }
            db.SaveChanges();
        }
    }
}
