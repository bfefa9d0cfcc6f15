/*
 * Serves project data to the current login user: it lists and pages projects, reads single
 * projects, saves and soft-deletes them, and keeps each user's set of assigned projects. Every
 * method works through the shared db context and LoginUser from BaseApi. Deletion sets the DR flag
 * instead of removing rows, and most queries skip rows with DR set. Changes are staged on db and
 * written in one SaveChanges call per method, with audit times and login names stamped from
 * LoginUser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixvino.IMR.Model;
namespace Ixvino.IMR.WebApi
{
    public class Project : BaseApi
    {
        /// <summary>
        /// 获取项目列表
        /// </summary>
        /// <param name="pk_company">项目公司主键</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">
        /// 未登录
        /// </exception>
        public List<KR_PROJECT> GetList(Guid? pk_company = null)
        {
            // The no-company branch below reads LoginUser.User.PK, so an anonymous caller is
            // rejected before any query runs.
            if (LoginUser.User == null)
            {
                throw new Exception("当前未登录，请先登录后操作！");
            }
            var list = new List<KR_PROJECT>();
            // Without a company, only live projects linked to the current user by a live
            // KR_USER_PROJECT row are returned. With a company, every live project of that company
            // is returned, assigned or not.
            if (!pk_company.HasValue)
            {
                list = db.KR_PROJECT.Where(row => !row.DR && db.KR_USER_PROJECT.Any(row2 => !row2.DR && row.PK == row2.PK_PROJECT && row2.PK_USER == LoginUser.User.PK)).OrderBy(row => row.SPROJNAME).ToList();
            }
            else
            {
                list = db.KR_PROJECT.Where(row => !row.DR && row.PK_COMPANY.Equals(pk_company.Value)).OrderBy(row => row.SPROJNAME).ToList();
            }
            return list;
        }

        /// <summary>
        /// 获取项目列表
        /// </summary>
        /// <param name="pk_company">项目公司主键</param>
        /// <param name="pageIndex">当前页码，默认1（即第一页）</param>
        /// <param name="pageSize">每页显示数量，默认10</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">
        /// 未登录
        /// </exception>
        public object GetListByPage(Guid? pk_company = null, int pageIndex = 1, int pageSize = 10)
        {
            if (LoginUser.User == null)
            {
                throw new Exception("当前未登录，请先登录后操作！");
            }
            IOrderedQueryable<KR_PROJECT> iall = null;
            // Same filters as GetList, but kept as a query so that Count and Skip/Take run in the
            // database.
            if (!pk_company.HasValue)
            {
                iall = db.KR_PROJECT.Where(row => !row.DR && db.KR_USER_PROJECT.Any(row2 => !row2.DR && row.PK == row2.PK_PROJECT && row2.PK_USER == LoginUser.User.PK)).OrderBy(row => row.SPROJNAME);
            }
            else
            {
                iall = db.KR_PROJECT.Where(row => !row.DR && row.PK_COMPANY.Equals(pk_company.Value)).OrderBy(row => row.SPROJNAME);
            }
            int total = iall.Count();
            List<KR_PROJECT> list = new List<KR_PROJECT>();
            // pageIndex 3 with pageSize 10 gives skip 20. A pageIndex of 0 or below clamps to 0,
            // which gives the first page. With total 25 and skip 20, five rows come back. When
            // total is not above skip, the list stays empty but total is still reported.
            int skip = Math.Max(pageIndex - 1, 0) * pageSize;
            //总条数大于跳过的条数时，查询
            if (total > skip)
            {
                list = iall.Skip(skip).Take(pageSize).ToList();
            }
            return new { list = list, total = total, pageSize = pageSize };
        }

        public List<KR_USER_PROJECT> GetUserProjectByUser(Guid? pk_user)
        {
            // A null pk_user falls back to the logged-in user. Rows are returned newest SINPUTTIME
            // first.
            if (!pk_user.HasValue)
            {
                pk_user = LoginUser.User.PK;
            }
            var list = db.KR_USER_PROJECT.Where(row => !row.DR && row.PK_USER == pk_user.Value).OrderByDescending(row => row.SINPUTTIME).ToList();
            return list;
        }
        public KR_USER_PROJECT GetNewUserProject()
        {
            // Returns an unsaved row stamped only with its input time and user. The caller must
            // set PK_PROJECT and PK_USER and add the row to db.
            KR_USER_PROJECT entity = new KR_USER_PROJECT();
            entity.SINPUTTIME = DateTime.Now;
            entity.SINPUTUSER = LoginUser.User.SLOGINNAME;
            return entity;
        }
        public List<KR_USER_PROJECT> BatchSave(List<KR_USER_PROJECT> userprojects, Guid? pk_user = null)
        {
            if (userprojects.Count > 0)
            {
                // An explicit pk_user wins. Otherwise the first item's PK_USER is used, and every
                // item is treated as belonging to that user.
                pk_user = pk_user.HasValue ? pk_user.Value : userprojects.First().PK_USER;
                //本次保存之前的记录
                var tempList = db.KR_USER_PROJECT.Where(row => row.PK_USER == pk_user.Value && !row.DR).ToList();
                //保存本次记录
                foreach (var item in userprojects)
                {
                    // Only projects the user does not already hold get a new row. Fields other
                    // than PK_PROJECT on the incoming item are not copied.
                    if (!tempList.Any(l => l.PK_PROJECT == item.PK_PROJECT))
                    {
                        KR_USER_PROJECT entity = GetNewUserProject();
                        entity.PK_PROJECT = item.PK_PROJECT;
                        entity.PK_USER = pk_user.Value;
                        db.KR_USER_PROJECT.Add(entity);
                    }
                }
                //删除被移除的记录
                foreach (var item in tempList)
                {
                    // Existing assignments absent from the incoming list are soft-deleted. With
                    // existing {A,B} and incoming {B,C}, C is added, A is flagged DR and B is left
                    // as is.
                    if (!userprojects.Any(m => item.PK_PROJECT == m.PK_PROJECT))
                    {
                        item.DR = true;
                        item.SLASTTIME = DateTime.Now;
                        item.SLASTUSER = LoginUser.User.SLOGINNAME;
                    }
                }
                // Commits the additions and soft deletions together.
                db.SaveChanges();
            }
            else
            {
                // An empty list with a pk_user clears all of that user's assignments. An empty
                // list without one changes nothing.
                if (pk_user.HasValue)
                {
                    //本次保存之前的记录
                    var tempList = db.KR_USER_PROJECT.Where(row => row.PK_USER == pk_user.Value && !row.DR).ToList();
                    foreach (var item in tempList)
                    {
                        item.DR = true;
                        item.SLASTTIME = DateTime.Now;
                        item.SLASTUSER = LoginUser.User.SLOGINNAME;
                    }
                    db.SaveChanges();
                }
            }
            // Re-reads after saving. A still-null pk_user here resolves to the current user.
            var list = GetUserProjectByUser(pk_user);
            return list;
        }
        /// <summary>
        /// 获取项目实体
        /// </summary>
        /// <returns></returns>
        public KR_PROJECT GetNew()
        {
            KR_PROJECT entity = new KR_PROJECT();
            // The company comes from the login session. The entity is not added to db until Save.
            entity.PK_COMPANY = LoginUser.Company.PK;
            entity.SINPUTTIME = DateTime.Now;
            entity.SINPUTUSER = LoginUser.User.SLOGINNAME;
            return entity;
        }

        /// <summary>
        /// 按主键查询项目实体
        /// </summary>
        /// <param name="pk">项目主键</param>
        /// <returns></returns>
        public KR_PROJECT GetByPK(Guid pk)
        {
            // Single throws if no live project has this key.
            KR_PROJECT entity = db.KR_PROJECT.Single(row => row.PK == pk && !row.DR);
            return entity;
        }
        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        public KR_PROJECT Save(KR_PROJECT project)
        {
            // Insert or update is decided by whether any row with this PK exists, soft-deleted
            // rows included.
            var entity = db.KR_PROJECT.SingleOrDefault(row => row.PK == project.PK);
            if (entity == null)
            {
                // A new project also gets a link to its creator and a default archive database
                // record. All three are written by the one SaveChanges call below.
                db.KR_PROJECT.Add(project);
                //自动为本次项目增加当前人员的项目
                var userproject = new KR_USER_PROJECT();
                // The link and the archive record copy the PK held by project at this point.
                userproject.PK_PROJECT = project.PK;
                userproject.PK_USER = LoginUser.User.PK;
                userproject.SINPUTTIME = DateTime.Now;
                userproject.SINPUTUSER = LoginUser.User.SLOGINNAME;
                db.KR_USER_PROJECT.Add(userproject);
                //自动为本次项目增加默认的归档库
                var db2 = new KR_DB();
                db2.PK_PROJECT = userproject.PK_PROJECT;
                // This uses the user's company, not the project's PK_COMPANY.
                db2.PK_COMPANY = LoginUser.User.PK_COMPANY;
                db2.SDBNAME = "IMR归档数据库";
                db2.STYPE = KR_DB_STYPE.MONGO;
                db2.SCONNSTR = "mongodb://localhost:27017";
                db2.SINPUTTIME = DateTime.Now;
                db2.SINPUTUSER = LoginUser.User.SLOGINNAME;
                db2.SLASTTIME = DateTime.Now;
                db2.SLASTUSER = LoginUser.User.SLOGINNAME;
                db.KR_DB.Add(db2);
                entity = project;
            }
            else
            {
                // An update copies only code, memo and name, and the incoming PK_COMPANY and DR
                // are ignored.
                entity.SPROJCODE = project.SPROJCODE;
                entity.SMEMO = project.SMEMO;
                entity.SPROJNAME = project.SPROJNAME;
                entity.SLASTTIME = DateTime.Now;
                entity.SLASTUSER = LoginUser.User.SLOGINNAME;
            }
            var count = db.SaveChanges();

            return entity;
        }
        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="PK"></param>
        /// <returns></returns>
        public int Delete(Guid PK)
        {
            // The lookup does not filter on DR, and Single throws when the key is absent. The
            // returned count is the number of rows SaveChanges wrote.
            var entity = db.KR_PROJECT.Single(row => row.PK == PK);
            entity.DR = true;
            entity.SLASTTIME = DateTime.Now;
            entity.SLASTUSER = LoginUser.User.SLOGINNAME;
            var count = db.SaveChanges();

            return count;
        }
    }
}
