/*
 * Reads, saves and deletes folder records through the shared `db` context, using `LoginUser` for
 * the company, the project membership checks and the audit stamps. Deleted rows are never removed:
 * a `DR` flag is set instead, and every read filters on `!DR`. Deleting a folder first gathers it
 * and all its descendants through `GetFolderAndSubsetsByPK` and `LoopGetFolder`. It then flags
 * every project, upper entity, channel, device, page, variable, program and program code row that
 * points at any of those folders, and writes everything in one `SaveChanges`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixvino.IMR.Model;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Ixvino.IMR.WebApi
{
    public class Folder : BaseApi
    {
        /// <summary>
        /// 根据Upper Entity取内部变量自定义目录
        /// </summary>
        /// <param name="upperEntityPK"></param>
        /// <returns></returns>
        public HashSet<KR_FOLDER> GetInnerVarFolder(Guid upperEntityPK, bool isArchive)
        {
            //根据Upper Entity取folders
            HashSet<KR_FOLDER> retFolders = new HashSet<KR_FOLDER>();

            // In archive mode the folders come from archived inner variables rather than from the
            // folder type, so a folder is returned only if at least one qualifying variable points
            // at it.
            if (isArchive)
            {
                // A variable qualifies only if it is not deleted, is an inner variable, is flagged
                // archived, has an archive period value and belongs to the given upper entity.
                List<KR_VARIABLE> runVarInFolders = db.KR_VARIABLE.Where(row => !row.DR
                    && row.SVARCATEGORY == KR_VARIABLE_SVARCATEGORY.内部变量
                    && row.BISARCHIVE == true
                    && row.IARCHIVEPERIOD_VALUE != null
                    && row.PK_UPPER_ENTITY == upperEntityPK).ToList();
                foreach (KR_VARIABLE innerVar in runVarInFolders)
                {
                    if (innerVar.PK_FOLDER != null)
                    {
                        // This runs one query per variable, and `SingleOrDefault` throws if more
                        // than one non-deleted folder has that key. A deleted or missing folder is
                        // skipped, not reported.
                        KR_FOLDER folder = db.KR_FOLDER.SingleOrDefault(row => row.PK == innerVar.PK_FOLDER && !row.DR);
                        if (folder != null)
                        {
                            // When several variables share a folder, the set drops the repeat only
                            // if `Add` treats it as equal to the folder already held.
                            retFolders.Add(folder);
                        }
                    }
                }
            }
            else
            {
                // In the non-archive path the choice is by folder type alone: every non-deleted
                // running-variable folder under the upper entity, whether or not any variable uses
                // it.
                foreach (KR_FOLDER folder in db.KR_FOLDER.Where(row => row.STYPE == FOLDER_STYPE.RUNNING_VARIABLE && !row.DR && row.PK_UPPER_ENTITY == upperEntityPK))
                {
                    retFolders.Add(folder);
                }
            }

            // Both paths are sorted by folder name before being copied into the returned set.
            var retFolderResult = retFolders.OrderBy(row => row.SFOLDERNAME).ToHashSet();
            return retFolderResult;
        }

        /// <summary>
        /// 根据Upper Entity取关联变量自定义目录
        /// </summary>
        /// <param name="upperEntityPK"></param>
        /// <returns></returns>
        public List<KR_FOLDER> GetAlarmVarFolder(Guid upperEntityPK)
        {

            // Only alarm-variable folders of this upper entity are returned, with no company or
            // project check and no ordering.
            List<KR_FOLDER> alarmFolders = db.KR_FOLDER.Where(row => row.STYPE == FOLDER_STYPE.ALARM_VARIABLE && !row.DR && row.PK_UPPER_ENTITY == upperEntityPK).ToList();

            return alarmFolders;
        }

        /// <summary>
        /// 根据上级实体编号，取该文件夹列表
        /// </summary>
        /// <param name="pk_upper_entity"></param>
        /// <returns></returns>
        public List<KR_FOLDER> GetList(Guid? pk_upper_entity = null)
        {
            List<KR_FOLDER> list = new List<KR_FOLDER>();
            // A null upper entity means every visible folder of the logged-in user's company,
            // whatever its upper entity.
            if (pk_upper_entity == null)
            {
                // A folder is visible if it has no project, or is flagged role or user, or the
                // current user has a non-deleted membership row for its project. For example, a
                // folder in project P with both flags false is hidden unless the `KR_USER_PROJECT`
                // table links the user to P.
                list = db.KR_FOLDER.Where(row => !row.DR
                && row.PK_COMPANY == this.LoginUser.Company.PK
                && (!row.PK_PROJECT.HasValue || row.BISROLE || row.BISUSER
                || db.KR_USER_PROJECT.Where(row2 => row.PK_PROJECT == row2.PK_PROJECT && row2.PK_USER == this.LoginUser.User.PK && !row2.DR).Any()))
                .OrderBy(row=>row.SFOLDERNAME).ToList();
            }
            else
            {

                // This uses the same visibility rule as above, narrowed to one upper entity.
                list = db.KR_FOLDER.Where(row => !row.DR
                && row.PK_COMPANY == this.LoginUser.Company.PK
                && row.PK_UPPER_ENTITY == pk_upper_entity
                && (!row.PK_PROJECT.HasValue || row.BISROLE || row.BISUSER
                || db.KR_USER_PROJECT.Where(row2 => row.PK_PROJECT == row2.PK_PROJECT && row2.PK_USER == this.LoginUser.User.PK && !row2.DR).Any()))
                .OrderBy(row => row.SFOLDERNAME).ToList();



            }

            return list;
        }
        /// <summary>
        /// 根据PK取得编辑信息
        /// </summary>
        /// <param name="pk">pk</param>
        /// <returns>实体信息</returns>
        public KR_FOLDER GetByPK(Guid pk)
        {
            // `Single` throws when the key is missing or the folder is flagged deleted, so callers
            // get an exception rather than null.
            var folder = db.KR_FOLDER.Single(row => row.PK == pk && !row.DR);


            return folder;
        }
        /// <summary>
        /// 修改或新建
        /// </summary>
        /// <param name="PK"></param>
        /// <param name="PK_PARENT"></param>
        /// <param name="PK_COMPANY"></param>
        /// <param name="PK_PROJECT"></param>
        /// <param name="PK_UPPER_ENTITY"></param>
        /// <param name="PK_CHANNEL"></param>
        /// <param name="PK_DEVICE"></param>
        /// <param name="BISUSER"></param>
        /// <param name="BISROLE"></param>
        /// <param name="SFOLDERNAME"></param>
        /// <param name="STYPE"></param>
        /// <returns></returns>
        public KR_FOLDER Save(Guid? PK, Guid PK_PARENT, Guid PK_COMPANY, Guid? PK_PROJECT, Guid? PK_UPPER_ENTITY, Guid? PK_CHANNEL, Guid? PK_DEVICE, bool BISUSER, bool BISROLE, string SFOLDERNAME, FOLDER_STYPE STYPE)
        {
            KR_FOLDER folder = null;
            // A null PK means insert and sets the input stamps; a given PK means update and sets
            // the last-change stamps instead.
            if (PK == null)
            {

                //新建
                folder = new KR_FOLDER();
                folder.SINPUTTIME = DateTime.Now;
                folder.SINPUTUSER = LoginUser.User.SLOGINNAME;

                db.KR_FOLDER.Add(folder);
            }
            else
            {
                //修改
                folder = db.KR_FOLDER.Single(row => row.PK == PK && !row.DR);
                // The lookup just above throws if the folder was deleted, so a deleted folder
                // cannot be edited back into use.
                folder.SLASTTIME = DateTime.Now;
                folder.SLASTUSER = LoginUser.User.SLOGINNAME;
            }
            // Every field is overwritten on both paths, so an update must pass the full set of
            // values, not just the changed ones.
            folder.PK_PARENT = PK_PARENT;
            folder.PK_COMPANY = PK_COMPANY;
            folder.PK_PROJECT = PK_PROJECT;
            folder.PK_UPPER_ENTITY = PK_UPPER_ENTITY;
            folder.PK_CHANNEL = PK_CHANNEL;
            folder.PK_DEVICE = PK_DEVICE;
            folder.BISROLE = BISROLE;
            folder.BISUSER = BISUSER;
            folder.SFOLDERNAME = SFOLDERNAME;
            folder.STYPE = STYPE;
            // One `SaveChanges` writes the insert or update, and the returned entity reflects the
            // saved state.
            int i = db.SaveChanges();
            return folder;
        }

        public KR_FOLDER GetFolderByPK(Guid PK)
        {
            // Like `GetByPK`, this throws if the folder is missing or deleted.
            var folder = db.KR_FOLDER.Single(row => row.PK == PK && !row.DR);
            return folder;
        }

        /// <summary>
        /// 根据PK删除文件夹,包括文件夹下的内容
        /// </summary>
        /// <param name="PK"></param>
        /// <returns></returns>
        public int Delete(Guid PK)
        {
            //获取该文件夹和其下的子文件夹
            var folders = GetFolderAndSubsetsByPK(PK);
            List<Guid> folderPKs = new List<Guid>();
            // If the root folder is missing or deleted, the list is empty, nothing is flagged and
            // the returned count is 0.
            foreach (var folder in folders)
            {
                folderPKs.Add(folder.PK);
            }
            // The count is the number of rows written across all tables, not the number of
            // folders.
            int count = DeleteEntityByFolderGuidList(folderPKs);
            return count;
        }



        /// <summary>
        /// 通过FolderGuid删除实体
        /// </summary>
        /// <param name="folderGuidList"></param>
        /// <returns></returns>
        public int DeleteEntityByFolderGuidList(List<Guid> folderGuidList)
        {
            int count = 0;
            // Each table is soft-deleted the same way: its rows whose folder key is in the list
            // get `DR` set and last-change stamps. Rows already deleted are skipped, so they keep
            // their old stamps and do not add to the count.
            var projects = db.KR_PROJECT.Where(row => row.PK_FOLDER != null && folderGuidList.Contains((Guid)row.PK_FOLDER) && !row.DR).ToList();
            foreach (KR_PROJECT proj in projects)
            {
                proj.DR = true;
                proj.SLASTTIME = DateTime.Now;
                proj.SLASTUSER = LoginUser.User.SLOGINNAME;
            }
            var upperEntities = db.KR_UPPER_ENTITY.Where(row => row.PK_FOLDER != null && folderGuidList.Contains((Guid)row.PK_FOLDER) && !row.DR).ToList();
            foreach (KR_UPPER_ENTITY upperEntity in upperEntities)
            {
                upperEntity.DR = true;
                upperEntity.SLASTTIME = DateTime.Now;
                upperEntity.SLASTUSER = LoginUser.User.SLOGINNAME;
            }
            var channels = db.KR_CHANNEL.Where(row => row.PK_FOLDER != null && folderGuidList.Contains((Guid)row.PK_FOLDER) && !row.DR).ToList();
            foreach (KR_CHANNEL chn in channels)
            {
                chn.DR = true;
                chn.SLASTTIME = DateTime.Now;
                chn.SLASTUSER = LoginUser.User.SLOGINNAME;
            }
            var devices = db.KR_DEVICE.Where(row => row.PK_FOLDER != null && folderGuidList.Contains((Guid)row.PK_FOLDER) && !row.DR).ToList();
            foreach (KR_DEVICE device in devices)
            {
                device.DR = true;
                device.SLASTTIME = DateTime.Now;
                device.SLASTUSER = LoginUser.User.SLOGINNAME;
            }
            // The folders themselves are flagged in the same pass, so the tree and its contents
            // become invisible together.
            var folders = db.KR_FOLDER.Where(row => folderGuidList.Contains(row.PK) && !row.DR).ToList();
            foreach (KR_FOLDER folder in folders)
            {
                folder.DR = true;
                folder.SLASTTIME = DateTime.Now;
                folder.SLASTUSER = LoginUser.User.SLOGINNAME;
            }
            var pages = db.KR_PAGE.Where(row => row.PK_FOLDER != null && folderGuidList.Contains((Guid)row.PK_FOLDER) && !row.DR).ToList();
            foreach (KR_PAGE page in pages)
            {
                page.DR = true;
                page.SLASTTIME = DateTime.Now;
                page.SLASTUSER = LoginUser.User.SLOGINNAME;
            }
            var variables = db.KR_VARIABLE.Where(row => row.PK_FOLDER != null && folderGuidList.Contains((Guid)row.PK_FOLDER) && !row.DR).ToList();
            foreach (KR_VARIABLE variable in variables)
            {
                variable.DR = true;
                variable.SLASTTIME = DateTime.Now;
                variable.SLASTUSER = LoginUser.User.SLOGINNAME;
            }
            var programs = db.KR_PROG.Where(row => row.PK_FOLDER != null && folderGuidList.Contains((Guid)row.PK_FOLDER) && !row.DR).ToList();

            // Each program's source row is looked up by the program's own PK, so the two tables
            // share a key. A missing code row is simply skipped.
            foreach (KR_PROG program in programs)
            {
                program.DR = true;
                program.SLASTTIME = DateTime.Now;
                program.SLASTUSER = LoginUser.User.SLOGINNAME;
                //获取程序相关的源码
                var codes = db.KR_PROG_CODE.SingleOrDefault(row => row.PK == program.PK && !row.DR);
                if (codes != null)
                {
                    codes.DR = true;
                    codes.SLASTTIME = DateTime.Now;
                    codes.SLASTUSER = LoginUser.User.SLOGINNAME;
                }
            }
            // All the flags across eight tables are saved in one call, so they are written
            // together. For example, 2 folders, 3 variables and 1 program with its code give a
            // return value of 7.
            int updateCount = db.SaveChanges();
            return updateCount;
        }


        /// <summary>
        /// 符合该文件夹及其下的子文件夹
        /// </summary>
        /// <param name="PK">幅文件夹的PK</param>
        /// <returns></returns>
        public List<KR_FOLDER> GetFolderAndSubsetsByPK(Guid PK)
        {
            List<KR_FOLDER> folders = new List<KR_FOLDER>();

            // The root is included only if it exists and is not deleted, and only then are its
            // children searched.
            var folder = db.KR_FOLDER.SingleOrDefault(row => row.PK == PK && !row.DR);
            if (folder != null)
            {
                folders.Add(folder);
                // The list is filled in place by the recursion, with the root first.
                LoopGetFolder(PK, folders);
            }
            return folders;
        }

        public void LoopGetFolder(Guid PK, List<KR_FOLDER> folders)
        {
            // This runs one query per folder visited. All direct children are appended before
            // recursing into each one, so a folder's children appear together, followed by the
            // descendants of the first child.
            var subset = db.KR_FOLDER.Where(f => f.PK_PARENT == PK && !f.DR).ToList();
            // An empty child list ends this branch. The parent links must form a tree, since a
            // cycle would make the recursion never end.
            if (subset?.Count > 0)
            {
                folders.AddRange(subset);
                foreach (KR_FOLDER folder in subset)
                {
                    LoopGetFolder(folder.PK, folders);
                }
            }
        }
    }
}
