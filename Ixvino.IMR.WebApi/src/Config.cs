/*
 * Builds configuration trees for the current login and re-parents single items in them.
 * GetUpperConfigData returns one upper entity's folders, powers, databases, channels, devices,
 * variables, pages and programs, with get_type choosing which sections to load. GetConfigData
 * returns a tree for one project, and OldGetConfigData returns one for the whole company. Each
 * Move method checks that its target row exists and is not flagged DR, rewrites its parent links,
 * stamps SLASTTIME and SLASTUSER, saves, and returns GetConfigData for the affected project.
 * GetConfigData hands off to OldGetConfigData when that project is null.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using Ixvino.IMR.Model;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixvino.IMR.WebApi
{
    /// <summary>
    /// Every method reads the login's user through LoginUser.User and works against the db context,
    /// both from BaseApi, so a logged-in user must be present before any call.
    /// </summary>
    public class Config : BaseApi
    {
        /// <summary>
        /// Finds one upper entity the login may see, then fills only the sections get_type asks
        /// for. For example, get_type 页面 yields UserType, Folders and Pages and leaves the rest
        /// unset, while 全部 loads everything. Variables load only under 全部, not under 变量. If no
        /// entity matches, the result carries UserType alone.
        /// </summary>
        public UpperTreeModel GetUpperConfigData(Guid? pk_upper_entity, GetConfigType get_type = GetConfigType.全部)
        {
            UpperTreeModel tree = new UpperTreeModel();
            // Set before the lookup so the caller gets the user type even when no entity is found.
            tree.UserType = LoginUser.User.STYPE;

            KR_UPPER_ENTITY upperEntity = new KR_UPPER_ENTITY();
            // With an explicit key, a login that has a company sees only that company's entities.
            // A login without a company matches only if its user type is IMR or ADMIN. In every
            // case the entity must belong to a project.
            if (pk_upper_entity.HasValue)
            {
                upperEntity = db.KR_UPPER_ENTITY.FirstOrDefault(row => !row.DR
                    && row.PK == pk_upper_entity.Value && row.PK_PROJECT.HasValue
                    && (LoginUser.Company != null ? row.PK_COMPANY == LoginUser.Company.PK
                        : LoginUser.User.STYPE == KR_USER_STYPE.IMR || LoginUser.User.STYPE == KR_USER_STYPE.ADMIN));
            }
            else
            {
                // Without a key, this picks the login company's first non-deleted entity that has
                // a project. There is no ordering, so which one is picked is up to the database.
                // This branch reads LoginUser.Company.PK, so it needs a company on the login.
                upperEntity = db.KR_UPPER_ENTITY.FirstOrDefault(row => !row.DR
                    && row.PK_COMPANY == LoginUser.Company.PK && row.PK_PROJECT.HasValue);
            }
            // Every query below filters by the found entity, its company or its project, so
            // nothing past this point runs when the lookup fails.
            if (upperEntity != null)
            {
                // Replaces the argument with the found key. In the no-key branch it is null until
                // here, and the channel, device, variable, page and program filters and the power
                // check below all compare against this value.
                pk_upper_entity = upperEntity.PK;

                //载入文件柜
                tree.Folders = db.KR_FOLDER.Where(row => !row.DR
                     && row.PK_COMPANY == upperEntity.PK_COMPANY
                     && (row.PK_PROJECT.HasValue == false || row.BISROLE || row.BISUSER
                     || (db.KR_USER_PROJECT.Any(row2 => !row2.DR
                                && row2.PK_PROJECT == row.PK_PROJECT && row2.PK_USER == LoginUser.User.PK))))
                     .OrderBy(row => row.SFOLDERNAME)
                     .ToList();
                // Folders were already loaded for any get_type. This section fills Powers for 全部
                // or 权限 only.
                if (get_type.Equals(GetConfigType.全部) || get_type.Equals(GetConfigType.权限))
                {
                    // These two user types get every non-deleted power, sorted by SSORT
                    // descending, and skip both the role lookup and the template button filter
                    // below.
                    if (LoginUser.User.STYPE.Equals(KR_USER_STYPE.监控) || LoginUser.User.STYPE.Equals(KR_USER_STYPE.系统管理员))
                    {
                        //载入权限
                        tree.Powers = db.KR_POWER
                          .Where(row => !row.DR)
                          .OrderByDescending(row => row.SSORT).ToList();
                    }
                    else
                    {
                        //载入权限
                        var roles = db.KR_ROLE
                            .Where(row => !row.DR && row.PK_PROJECT == upperEntity.PK_PROJECT.Value)
                            .Select(row => row.PK).ToArray();

                        // Narrows the user's role links to roles of this entity's project, so
                        // roles held in other projects grant nothing here.
                        var role_PK_List = db.KR_USER_ROLE
                            .Where(row => !row.DR && roles.Contains(row.PK_ROLE) && row.PK_USER == LoginUser.User.PK)
                            .Select(row => row.PK_ROLE).ToArray();

                        // Collects every power key granted by those roles. A power granted by two
                        // roles simply appears twice in this array, which only feeds Contains.
                        var power_PK_List = db.KR_ROLE_POWER.Where(row => !row.DR
                                                                && role_PK_List.Contains(row.PK_ROLE))
                                                        .Select(row => row.PK_POWER)
                                                        .ToArray();
                        // A power is kept if a role grants it and it is either a system power or
                        // bound to this upper entity. A non-用户 type user also keeps every system
                        // power without a grant. For example, a granted non-system power bound to
                        // another entity is dropped.
                        tree.Powers = db.KR_POWER
                                            .Where(row => !row.DR
                                                        &&
                                                        (
                                                            (power_PK_List.Contains(row.PK) &&
                                                                (row.SISSYSTEM || ((row.PK_UPPER_ENTITY.HasValue) && row.PK_UPPER_ENTITY.Value.Equals(pk_upper_entity.Value))))
                                                                || (LoginUser.User.STYPE != KR_USER_STYPE.用户
                                                                && row.SISSYSTEM)))
                                            .OrderByDescending(row => row.SSORT).ToList();

                        // Reads the template config of the entity's KR_UPPER row. Single throws
                        // unless exactly one row has that key, and this read does not check DR.
                        var value = db.KR_UPPER.Single(row => row.PK == upperEntity.PK_UPPER).SSYSCONFIG;
                        JObject jobj = JsonConvert.DeserializeObject<JObject>(value);
                        // The config is expected to carry a "power" array. Its entries are
                        // compared below with each power's key rendered by Guid.ToString.
                        var pks = jobj.GetValue("power").ToArray();

                        List<KR_POWER> newPowers = new List<KR_POWER>();
                        // Non-system powers and non-button system powers pass through unchanged. A
                        // system power of type 按钮 survives only if its key text is listed in the
                        // template's power array, so a button granted by a role but missing from
                        // the template is removed.
                        foreach (var power in tree.Powers)
                        {
                            if (!power.SISSYSTEM)
                            {
                                newPowers.Add(power);
                            }
                            else
                            {
                                if (power.STYPE != KR_POWER_STYPE.按钮)
                                {
                                    newPowers.Add(power);
                                }
                                else
                                {
                                    if (pks.Contains(power.PK.ToString()))
                                    {
                                        newPowers.Add(power);
                                    }
                                    continue;
                                }
                            }
                        }
                        // Replaces the query result with the filtered list. SSORT order is kept
                        // because the loop appends in the order it reads.
                        tree.Powers = newPowers;
                    }
                }
                // Databases are matched on the entity's company and project, not on the entity
                // itself, so every upper entity in the same project sees the same databases.
                if (get_type.Equals(GetConfigType.全部) || get_type.Equals(GetConfigType.数据库))
                {
                    //载入数据库
                    tree.Databases = db.KR_DB.Where(row => row.DR == false
                    && row.PK_COMPANY == upperEntity.PK_COMPANY
                    && row.PK_PROJECT == upperEntity.PK_PROJECT)
                        .OrderBy(row => row.SDBNAME).ToList();
                }

                // Channels and devices share the 变量 switch. Protocol is loaded with each channel
                // so the returned tree carries it without a second query.
                if (get_type.Equals(GetConfigType.全部) || get_type.Equals(GetConfigType.变量))
                {
                    //载入通讯通道
                    tree.Channels = db.KR_CHANNEL.Where(row => row.DR == false
                    && pk_upper_entity == row.PK_UPPER_ENTITY)
                        .Include(row => row.Protocol)
                        .OrderBy(row => row.SCHANNELCODE).ToList();

                    //载入设备
                    tree.Devices = db.KR_DEVICE.Where(row => row.DR == false
                    && pk_upper_entity == row.PK_UPPER_ENTITY)
                        .OrderBy(row => row.SDEVICECODE).ToList();
                }

                //载入变量
                if (get_type.Equals(GetConfigType.全部))
                {
                    // Compared against the entity key resolved above, so this works whether or not
                    // the caller passed a key.
                    tree.Variables = db.KR_VARIABLE.Where(row => row.DR == false
                    && pk_upper_entity == row.PK_UPPER_ENTITY)
                        .OrderBy(row => row.SVARADDRESS).ToList();
                }

                // Pages are returned sorted by SPAGECODE.
                if (get_type.Equals(GetConfigType.全部) || get_type.Equals(GetConfigType.页面))
                {
                    //载入页面
                    tree.Pages = db.KR_PAGE.Where(row => row.DR == false
                    && pk_upper_entity == row.PK_UPPER_ENTITY)
                        .OrderBy(row => row.SPAGECODE).ToList();
                }

                // Programs have no OrderBy, so their order is whatever the database returns.
                if (get_type.Equals(GetConfigType.全部) || get_type.Equals(GetConfigType.程序))
                {
                    //载入程序
                    tree.Programs = db.KR_PROG.Where(row => row.DR == false
                    && pk_upper_entity == row.PK_UPPER_ENTITY).ToList();
                }
            }
            return tree;
        }
        /// <summary>
        /// Builds the tree for one project the login user is assigned to. The tree holds the
        /// project's folders, its upper entities and everything attached to those entities. Users
        /// and roles come from the whole company.
        /// </summary>
        public TreeModel GetConfigData(Guid? pk_project = null)
        {
            TreeModel tree = new TreeModel();
            tree.UserType = LoginUser.User.STYPE;
            tree.Company = LoginUser.Company;
            // A missing project switches to the company-wide tree. The tree built above is
            // discarded, and OldGetConfigData sets the same UserType and Company itself.
            if (!pk_project.HasValue)
            {
                return OldGetConfigData();
            }
            //载入项目
            tree.Projects = db.KR_PROJECT.Where(row => !row.DR
                                                && row.PK.Equals(pk_project.Value)
                                                && db.KR_USER_PROJECT.Any(row2 => !row2.DR
                                                    && row2.PK_PROJECT == row.PK && row2.PK_USER == LoginUser.User.PK))
                                                .OrderBy(row => row.SPROJNAME).ToList();
            //载入文件柜
            tree.Folders = db.KR_FOLDER.Where(row => !row.DR
                                               && row.PK_PROJECT.Value.Equals(pk_project.Value)
                                               && row.PK_COMPANY == LoginUser.Company.PK
                                               && (row.PK_PROJECT.HasValue == false || row.BISROLE || row.BISUSER
                                               || (db.KR_USER_PROJECT.Any(row2 => !row2.DR
                                                                && row2.PK_PROJECT == row.PK_PROJECT && row2.PK_USER == LoginUser.User.PK))))
                                            .OrderBy(row => row.SFOLDERNAME).ToList();

            //载入上位机
            tree.Uppers = db.KR_UPPER_ENTITY.Where(row => !row.DR && row.PK_COMPANY == LoginUser.Company.PK && row.PK_PROJECT.Value.Equals(pk_project.Value))
                .OrderBy(row => row.SUPPERNAME).ToList();
            // The project's upper entity keys drive the channel, device, page, variable and
            // program queries through Contains. Moving an upper entity into a project therefore
            // brings all of its children into that project's tree. If the project has no entities,
            // those lists come back empty. Users and roles below are not limited to the project,
            // and databases are matched on project and company.
            var pk_upper_entity = tree.Uppers.Select(row => row.PK).ToArray();
            //载入通讯通道
            tree.Channels = db.KR_CHANNEL.Where(row => row.DR == false
                && pk_upper_entity.Contains(row.PK_UPPER_ENTITY))
                .Include(row => row.Protocol)
                .OrderBy(row => row.SCHANNELCODE).ToList();

            //载入设备
            tree.Devices = db.KR_DEVICE.Where(row => row.DR == false
                && pk_upper_entity.Contains(row.PK_UPPER_ENTITY))
                .OrderBy(row => row.SDEVICECODE).ToList();

            //载入用户
            tree.Users = db.KR_USER.Where(row => row.DR == false
                        && row.PK_COMPANY == LoginUser.Company.PK)
                        .OrderBy(row => row.SLOGINNAME).ToList();


            //载入角色
            tree.Roles = db.KR_ROLE.Where(row => row.DR == false
                        && row.PK_COMPANY == LoginUser.Company.PK)
                        .OrderBy(row => row.SROLECODE).ToList();

            //载入页面
            tree.Pages = db.KR_PAGE.Where(row => row.DR == false
                && pk_upper_entity.Contains(row.PK_UPPER_ENTITY))
                .OrderBy(row => row.SPAGECODE).ToList();

            //载入变量
            tree.Variables = db.KR_VARIABLE.Where(row => row.DR == false
                 && pk_upper_entity.Contains(row.PK_UPPER_ENTITY))
                .OrderBy(row => row.SVARADDRESS).ToList();

            //载入数据库
            tree.Databases = db.KR_DB.Where(row => row.DR == false
                                            && row.PK_PROJECT.Value.Equals(pk_project.Value)
                                            && row.PK_COMPANY == LoginUser.Company.PK)
                                        .OrderBy(row => row.SDBNAME).ToList();

            //载入程序
            tree.Programs = db.KR_PROG.Where(row => row.DR == false
                && pk_upper_entity.Contains(row.PK_UPPER_ENTITY)).ToList();

            return tree;
        }

        /// <summary>
        /// Company-wide tree. It shows every project the user is assigned to and every company
        /// upper entity that has no project or whose project the user is assigned to.
        /// </summary>
        public TreeModel OldGetConfigData()
        {
            TreeModel tree = new TreeModel();
            tree.UserType = LoginUser.User.STYPE;
            tree.Company = LoginUser.Company;
            //载入项目
            tree.Projects = db.KR_PROJECT.Where(row => !row.DR && db.KR_USER_PROJECT.Any(row2 =>
                                                                    !row2.DR
                                                                    && row2.PK_PROJECT == row.PK
                                                                    && row2.PK_USER == LoginUser.User.PK))
                                                .OrderBy(row => row.SPROJNAME).ToList();


            //载入文件柜
            tree.Folders = db.KR_FOLDER.Where(row => !row.DR
                                                && (row.PK_COMPANY == LoginUser.Company.PK)
                                                && (row.PK_PROJECT.HasValue == false || row.BISROLE || row.BISUSER
                                                || (db.KR_USER_PROJECT.Any(row2 => !row2.DR
                                                                && row2.PK_PROJECT == row.PK_PROJECT
                                                                && row2.PK_USER == LoginUser.User.PK))))
                                            .OrderBy(row => row.SFOLDERNAME).ToList();


            //载入上位机
            tree.Uppers = db.KR_UPPER_ENTITY.Where(row => !row.DR && row.PK_COMPANY == LoginUser.Company.PK
                && (row.PK_PROJECT.HasValue == false || db.KR_USER_PROJECT.Any(row2 => !row2.DR
                                                                && row2.PK_PROJECT == row.PK_PROJECT
                                                                && row2.PK_USER == LoginUser.User.PK)))
                .OrderBy(row => row.SUPPERNAME).ToList();
            // Same child loading as in GetConfigData, with one difference: databases below cover
            // the whole company, whatever their project.
            var pk_upper_entity = tree.Uppers.Select(row => row.PK).ToArray();
            //载入通讯通道
            tree.Channels = db.KR_CHANNEL.Where(row => row.DR == false
                && pk_upper_entity.Contains(row.PK_UPPER_ENTITY))
                .Include(row => row.Protocol)
                .OrderBy(row => row.SCHANNELCODE).ToList();

            //载入设备
            tree.Devices = db.KR_DEVICE.Where(row => row.DR == false
                && pk_upper_entity.Contains(row.PK_UPPER_ENTITY))
                .OrderBy(row => row.SDEVICECODE).ToList();

            //载入用户
            tree.Users = db.KR_USER.Where(row => row.DR == false
                        && row.PK_COMPANY == LoginUser.Company.PK)
                        .OrderBy(row => row.SLOGINNAME).ToList();


            //载入角色
            tree.Roles = db.KR_ROLE.Where(row => row.DR == false
                        && row.PK_COMPANY == LoginUser.Company.PK)
                        .OrderBy(row => row.SROLECODE).ToList();

            //载入页面
            tree.Pages = db.KR_PAGE.Where(row => row.DR == false
                && pk_upper_entity.Contains(row.PK_UPPER_ENTITY))
                .OrderBy(row => row.SPAGECODE).ToList();

            //载入变量
            tree.Variables = db.KR_VARIABLE.Where(row => row.DR == false
                 && pk_upper_entity.Contains(row.PK_UPPER_ENTITY))
                .OrderBy(row => row.SVARADDRESS).ToList();

            //载入数据库
            tree.Databases = db.KR_DB.Where(row => row.DR == false
                                            && row.PK_COMPANY == LoginUser.Company.PK)
                                        .OrderBy(row => row.SDBNAME).ToList();

            //载入程序
            tree.Programs = db.KR_PROG.Where(row => row.DR == false
                && pk_upper_entity.Contains(row.PK_UPPER_ENTITY)).ToList();

            return tree;
        }
        /// <summary>
        /// Files a project under a folder. A null pk_folder leaves the project with no folder.
        /// </summary>
        public TreeModel MoveProject(Guid PK_PROJECT, Guid? pk_folder)
        {
            KR_PROJECT proj = db.KR_PROJECT.SingleOrDefault(row => row.PK == PK_PROJECT && !row.DR);
            // The lookup skips DR-flagged rows, so a deleted project gets the same error as an
            // unknown key.
            if (proj == null)
            {
                throw new Exception(string.Format("不存在PK为 {0} 的项目", PK_PROJECT));
            }
            proj.PK_FOLDER = pk_folder;
            proj.SLASTTIME = DateTime.Now;
            proj.SLASTUSER = LoginUser.User.SLOGINNAME;
            // Saved before the refresh so the tree query below reads the new folder.
            int result = db.SaveChanges();
            // Refreshes by the moved project's own key, so the caller sees that project's tree.
            return GetConfigData(PK_PROJECT);
        }
        /// <summary>
        /// Moves an upper entity to a folder and project. Its channels, devices, pages, variables
        /// and programs keep pointing at it and so move into the new project's tree with it. A null
        /// PK_PROJECT makes the refresh fall back to the company-wide tree.
        /// </summary>
        public TreeModel MoveUpper(Guid PK_UPPER, Guid? PK_FOLDER, Guid? PK_PROJECT)
        {
            KR_UPPER_ENTITY upper = db.KR_UPPER_ENTITY.SingleOrDefault(row => row.PK == PK_UPPER && !row.DR);
            if (upper == null)
            {
                throw new Exception(string.Format("不存在PK为 {0} 的上位机", PK_UPPER));
            }
            upper.PK_FOLDER = PK_FOLDER;
            upper.PK_PROJECT = PK_PROJECT;
            upper.SLASTTIME = DateTime.Now;
            upper.SLASTUSER = LoginUser.User.SLOGINNAME;
            int result = db.SaveChanges();
            return GetConfigData(upper.PK_PROJECT);
        }

        /// <summary>
        /// Re-parents a channel to a folder and an upper entity. The target entity must exist and
        /// not be flagged DR, and its project picks which tree is returned.
        /// </summary>
        public TreeModel MoveChannel(Guid PK_CHANNEL, Guid? PK_FOLDER, Guid PK_UPPER)
        {
            KR_CHANNEL chan = db.KR_CHANNEL.SingleOrDefault(row => row.PK == PK_CHANNEL && !row.DR);
            if (chan == null)
            {
                throw new Exception(string.Format("不存在PK为 {0} 的通讯通道", PK_CHANNEL));
            }
            var upper = db.KR_UPPER_ENTITY.SingleOrDefault(row => row.PK == PK_UPPER && !row.DR);
            if (upper == null)
            {
                throw new Exception(string.Format("不存在PK为 {0} 的上位机", PK_UPPER));
            }
            // All parent changes and the audit stamp are applied together in the tracked entity
            // and written by the single SaveChanges call below.
            chan.PK_FOLDER = PK_FOLDER;
            chan.PK_UPPER_ENTITY = PK_UPPER;
            chan.SLASTTIME = DateTime.Now;
            chan.SLASTUSER = LoginUser.User.SLOGINNAME;
            int result = db.SaveChanges();
            return GetConfigData(upper.PK_PROJECT);
        }

        /// <summary>
        /// Re-parents a device to a folder, channel and upper entity. Only the device and the
        /// entity are checked. PK_CHANNEL is written as given.
        /// </summary>
        public TreeModel MoveDevice(Guid PK_DEVICE, Guid? PK_FOLDER, Guid PK_CHANNEL, Guid PK_UPPER)
        {
            KR_DEVICE device = db.KR_DEVICE.SingleOrDefault(row => row.PK == PK_DEVICE && !row.DR);
            if (device == null)
            {
                throw new Exception(string.Format("不存在PK为 {0} 的设备", PK_DEVICE));
            }
            var upper = db.KR_UPPER_ENTITY.SingleOrDefault(row => row.PK == PK_UPPER && !row.DR);
            if (upper == null)
            {
                throw new Exception(string.Format("不存在PK为 {0} 的上位机", PK_UPPER));
            }
            // The device's channel and upper entity are both set here. This call does not check
            // that they agree with each other.
            device.PK_FOLDER = PK_FOLDER;
            device.PK_UPPER_ENTITY = PK_UPPER;
            device.PK_CHANNEL = PK_CHANNEL;
            device.SLASTTIME = DateTime.Now;
            device.SLASTUSER = LoginUser.User.SLOGINNAME;
            int result = db.SaveChanges();
            return GetConfigData(upper.PK_PROJECT);
        }

        /// <summary>
        /// Re-parents a page to a folder and an upper entity. The refreshed tree is that entity's
        /// project tree.
        /// </summary>
        public TreeModel MovePage(Guid PK_PAGE, Guid? PK_FOLDER, Guid PK_UPPER)
        {
            KR_PAGE page = db.KR_PAGE.SingleOrDefault(row => row.PK == PK_PAGE && !row.DR);
            if (page == null)
            {
                throw new Exception(string.Format("不存在PK为 {0} 的页面", PK_PAGE));
            }
            var upper = db.KR_UPPER_ENTITY.SingleOrDefault(row => row.PK == PK_UPPER && !row.DR);
            if (upper == null)
            {
                throw new Exception(string.Format("不存在PK为 {0} 的上位机", PK_UPPER));
            }
            page.PK_FOLDER = PK_FOLDER;
            page.PK_UPPER_ENTITY = PK_UPPER;
            page.SLASTTIME = DateTime.Now;
            page.SLASTUSER = LoginUser.User.SLOGINNAME;
            int result = db.SaveChanges();
            return GetConfigData(upper.PK_PROJECT);
        }

        /// <summary>
        /// Re-parents a variable. A null PK_DEVICE detaches it from any device while keeping it
        /// under the given upper entity.
        /// </summary>
        public TreeModel MoveVariable(Guid PK_VARIABLE, Guid? PK_FOLDER, Guid PK_UPPER, Guid? PK_DEVICE)
        {
            KR_VARIABLE vari = db.KR_VARIABLE.SingleOrDefault(row => row.PK == PK_VARIABLE && !row.DR);
            if (vari == null)
            {
                throw new Exception(string.Format("不存在PK为 {0} 的变量", PK_VARIABLE));
            }
            var upper = db.KR_UPPER_ENTITY.SingleOrDefault(row => row.PK == PK_UPPER && !row.DR);
            if (upper == null)
            {
                throw new Exception(string.Format("不存在PK为 {0} 的上位机", PK_UPPER));
            }
            vari.PK_FOLDER = PK_FOLDER;
            vari.PK_UPPER_ENTITY = PK_UPPER;
            vari.PK_DEVICE = PK_DEVICE;
            vari.SLASTTIME = DateTime.Now;
            vari.SLASTUSER = LoginUser.User.SLOGINNAME;
            int result = db.SaveChanges();
            return GetConfigData(upper.PK_PROJECT);
        }

        /// <summary>
        /// Moves a database to a folder and a project. The refresh uses the new project, so a null
        /// PK_PROJECT returns the company-wide tree.
        /// </summary>
        public TreeModel MoveDatabase(Guid PK_DB, Guid? PK_FOLDER, Guid? PK_PROJECT)
        {
            KR_DB database = db.KR_DB.SingleOrDefault(row => row.PK == PK_DB && !row.DR);
            if (database == null)
            {
                throw new Exception(string.Format("不存在PK为 {0} 的数据库", PK_DB));
            }
            database.PK_FOLDER = PK_FOLDER;
            database.PK_PROJECT = PK_PROJECT;
            database.SLASTTIME = DateTime.Now;
            database.SLASTUSER = LoginUser.User.SLOGINNAME;
            int result = db.SaveChanges();
            return GetConfigData(database.PK_PROJECT);
        }
        /// <summary>
        /// Re-parents a program to a folder and an upper entity. The entity must exist and not be
        /// flagged DR.
        /// </summary>
        public TreeModel MoveProg(Guid PK_PROG, Guid? PK_FOLDER, Guid PK_UPPER)
        {
            KR_PROG prog = db.KR_PROG.SingleOrDefault(row => row.PK == PK_PROG && !row.DR);
            if (prog == null)
            {
                throw new Exception(string.Format("不存在PK为 {0} 的程序", PK_PROG));
            }
            var upper = db.KR_UPPER_ENTITY.SingleOrDefault(row => row.PK == PK_UPPER && !row.DR);
            if (upper == null)
            {
                throw new Exception(string.Format("不存在PK为 {0} 的上位机", PK_UPPER));
            }
            prog.PK_FOLDER = PK_FOLDER;
            prog.PK_UPPER_ENTITY = PK_UPPER;
            prog.SLASTTIME = DateTime.Now;
            prog.SLASTUSER = LoginUser.User.SLOGINNAME;
            int result = db.SaveChanges();
            return GetConfigData(upper.PK_PROJECT);
        }
        /// <summary>
        /// Moves a folder and pushes the new links down to the items filed directly in it. Upper
        /// entities take PK_PROJECT, channels take PK_UPPER, and devices take PK_CHANNEL and
        /// PK_UPPER. Pages, variables, programs and sub-folders in the folder are left as they are.
        /// </summary>
        public TreeModel MoveFolder(Guid PK_FOLDER, Guid PK_PARENT, Guid? PK_PROJECT, Guid? PK_UPPER,
            Guid? PK_CHANNEL, Guid? PK_DEVICE, bool BISUSER, bool BISROLE)
        {
            KR_FOLDER folder = db.KR_FOLDER.SingleOrDefault(row => row.PK == PK_FOLDER && !row.DR);
            if (folder == null)
            {
                throw new Exception(string.Format("不存在PK为 {0} 的文件夹", PK_FOLDER));
            }
            // Every link is overwritten, including with null, so a caller must pass the folder's
            // current values for any link it means to keep.
            folder.PK_UPPER_ENTITY = PK_UPPER;
            folder.PK_CHANNEL = PK_CHANNEL;
            folder.PK_DEVICE = PK_DEVICE;
            folder.PK_PROJECT = PK_PROJECT;
            folder.PK_PARENT = PK_PARENT;
            folder.BISUSER = BISUSER;
            folder.BISROLE = BISROLE;
            folder.SLASTTIME = DateTime.Now;
            folder.SLASTUSER = LoginUser.User.SLOGINNAME;

            // Only entities whose PK_FOLDER is this folder are updated. They keep their folder and
            // take the new project.
            var uppers = db.KR_UPPER_ENTITY.Where(row => row.DR == false && row.PK_FOLDER == PK_FOLDER).ToList();
            foreach (var upper in uppers)
            {
                upper.PK_PROJECT = PK_PROJECT;
                upper.SLASTTIME = DateTime.Now;
                upper.SLASTUSER = LoginUser.User.SLOGINNAME;
            }

            // If the folder holds any channel, PK_UPPER must have a value. Otherwise .Value throws
            // before SaveChanges, and this call saves nothing.
            var channels = db.KR_CHANNEL.Where(row => row.DR == false && row.PK_FOLDER == PK_FOLDER).ToList();
            foreach (var chan in channels)
            {
                chan.PK_UPPER_ENTITY = PK_UPPER.Value;
                chan.SLASTTIME = DateTime.Now;
                chan.SLASTUSER = LoginUser.User.SLOGINNAME;
            }

            // Devices need both PK_CHANNEL and PK_UPPER whenever the folder holds one. A missing
            // value throws here, again before anything is saved.
            var devices = db.KR_DEVICE.Where(row => row.DR == false && row.PK_FOLDER == PK_FOLDER).ToList();
            foreach (var device in devices)
            {
                device.PK_CHANNEL = PK_CHANNEL.Value;
                device.PK_UPPER_ENTITY = PK_UPPER.Value;
                device.SLASTTIME = DateTime.Now;
                device.SLASTUSER = LoginUser.User.SLOGINNAME;
            }

            // The folder and all its cascaded children are written in this one SaveChanges call.
            int result = db.SaveChanges();

            // folder.PK_PROJECT now equals the PK_PROJECT argument, so the tree returned is the
            // destination project's tree, or the company-wide one when it is null.
            return GetConfigData(folder.PK_PROJECT);
        }
    }
}
