/*
 * Manages user-to-role links in KR_USER_ROLE through the db context and LoginUser inherited from
 * BaseApi. Rows are never removed: they are marked deleted by setting DR, with SLASTTIME and
 * SLASTUSER stamped. Every read here skips rows with DR set, so a soft-deleted link no longer
 * shows up. BatchSave brings a role's membership in line with a submitted list, creates new links
 * through GetNew, and returns the refreshed list from GetListByRole.
 */
using Ixvino.IMR.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixvino.IMR.WebApi
{
    public class UserRole : BaseApi
    {

        /// <summary>
        /// Returns the user's live links, newest SINPUTTIME first.
        /// </summary>
        public List<KR_USER_ROLE> GetListByUser(Guid pk_user)
        {
            var ls = db.KR_USER_ROLE.Where(row => !row.DR && row.PK_USER == pk_user).OrderByDescending(row => row.SINPUTTIME).ToList();
            return ls;
        }
        public List<KR_USER_ROLE> GetListByRole(Guid pk_role)
        {
            var ls = db.KR_USER_ROLE.Where(row => !row.DR && row.PK_ROLE == pk_role).OrderByDescending(row => row.SINPUTTIME).ToList();
            return ls;
        }


        /// <summary>
        /// 创建模型
        /// </summary>
        /// <returns></returns>
        public KR_USER_ROLE GetNew()
        {
            var model = new KR_USER_ROLE();
            // The creation audit fields come from the clock and the logged-in user; callers still
            // have to set PK_USER and PK_ROLE.
            model.SINPUTTIME = DateTime.Now;
            model.SINPUTUSER = LoginUser.User.SLOGINNAME;
            return model;
        }

        /// <summary>
        /// 批量创建或变更
        /// </summary>
        /// <param name="userroles"></param>
        /// <returns></returns>
        public List<KR_USER_ROLE> BatchSave(List<KR_USER_ROLE> userroles,Guid? pk_role = null)
        {
            if (userroles.Count > 0)
            {
                // An explicit pk_role takes precedence over the role on the first item, and the
                // PK_ROLE of the other items is never read.
                pk_role = pk_role ?? userroles[0].PK_ROLE ;
                // The existing links are loaded once, before both loops, so each add below is
                // checked only against links that were already saved.
                var existing = db.KR_USER_ROLE.Where(row => row.PK_ROLE == pk_role.Value && !row.DR).ToList();
                foreach (var item in userroles)
                {
                    // Example: if users A and B are saved and B and C are submitted, C gets a new
                    // link here, A is soft-deleted below, and B is left untouched.
                    if (!existing.Any(l => l.PK_USER == item.PK_USER))
                    {
                        var userRole = GetNew();
                        userRole.PK_USER = item.PK_USER;
                        userRole.PK_ROLE = pk_role.Value;
                        db.KR_USER_ROLE.Add(userRole);
                    }
                }
                foreach (var item in existing)
                {
                    if (!userroles.Any(m => item.PK_USER == m.PK_USER))
                    {
                        item.DR = true;
                        item.SLASTTIME = DateTime.Now;
                        item.SLASTUSER = LoginUser.User.SLOGINNAME;
                    }
                }
                db.SaveChanges();
            }
            else {
                // An empty list clears the role, so every live link for pk_role is soft-deleted.
                if (pk_role.HasValue) {
                    var existing = db.KR_USER_ROLE.Where(row => row.PK_ROLE == pk_role.Value && !row.DR).ToList();
                    foreach (var r in existing)
                    {
                        r.DR = true;
                        r.SLASTTIME = DateTime.Now;
                        r.SLASTUSER = LoginUser.User.SLOGINNAME;
                    }
                    db.SaveChanges();
                }
            }
            // The list is read back after saving, so the result holds only the role's live links,
            // newest first.
            var ls = GetListByRole(pk_role.Value);
            return ls;
        }


        /// <summary>
        /// 变更
        /// </summary>
        /// <param name="userrole"></param>
        public KR_USER_ROLE Save(KR_USER_ROLE userrole)
        {
            // Only a live row counts as a match. If none matches, the passed object is added as
            // given, without its audit fields being filled in.
            var item = db.KR_USER_ROLE.SingleOrDefault(row => row.PK == userrole.PK && !row.DR);
            if (item == null)
            {
                db.KR_USER_ROLE.Add(userrole);
                item = userrole;
            }
            else
            {

                item.PK_ROLE = userrole.PK_ROLE;
                item.PK_USER = userrole.PK_USER;
                item.SMEMO = userrole.SMEMO;
                item.SLASTTIME = DateTime.Now;
                item.SLASTUSER = LoginUser.User.SLOGINNAME;
            }
            var result = db.SaveChanges();
            return item;
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="PK"></param>
        public int Delete(Guid PK)
        {
            int result = 0;
            // Returns the SaveChanges count, or 0 when no live row has that PK.
            var item = db.KR_USER_ROLE.SingleOrDefault(row => row.PK == PK && !row.DR);
            if (item != null)
            {
                item.DR = true;
                item.SLASTTIME = DateTime.Now;
                item.SLASTUSER = LoginUser.User.SLOGINNAME;
                result = db.SaveChanges();
            }
            return result;
        }
        public void DeleteByRelationPK(Guid pk)
        {
            // pk is tested against both PK_ROLE and PK_USER, so one call clears the links of a
            // removed role or a removed user.
            var ls = db.KR_USER_ROLE.Where(row => !row.DR && (row.PK_ROLE == pk || row.PK_USER == pk)).ToList();
            foreach (var item in ls)
            {
                item.DR = true;
                item.SLASTTIME = DateTime.Now;
                item.SLASTUSER = LoginUser.User.SLOGINNAME;
            }
            db.SaveChanges();
        }

        public void DeleteByRelationPK(List<Guid> pks)
        {
            // Works like the single-key overload, with pks matched through Contains on both
            // columns.
            var ls = db.KR_USER_ROLE.Where(row => !row.DR && (pks.Contains(row.PK_ROLE) || pks.Contains(row.PK_USER))).ToList();
            foreach (var item in ls)
            {
                item.DR = true;
                item.SLASTTIME = DateTime.Now;
                item.SLASTUSER = LoginUser.User.SLOGINNAME;
            }
            db.SaveChanges();
        }
    }
}
