/*
 * Serves the variable endpoints of the web API. It counts, lists, pages and searches KR_VARIABLE
 * rows, saves single or batched edits, marks rows deleted, and moves variables in and out as
 * SQLite, Excel or CSV files. Most reads skip rows whose DR flag is true, and Delete sets that
 * flag instead of removing rows, so DR works as a soft-delete marker. Each writing method collects
 * its changes and saves them with one SaveChanges call near its end, after checks for duplicate
 * variable codes and for the per-entity variable limit (1024 unless a KR_UPPER_ENTITY_LIMIT row
 * sets another value). Imports copy the uploaded stream to a file, parse it and delete the copy,
 * and the Convert helpers map cell text or numbers to enum values.
 */
namespace Ixvino.IMR.WebApi
{
    using Ixvino.IMR.Helper;
    using Ixvino.IMR.Model;
    using Microsoft.EntityFrameworkCore;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Newtonsoft.Json.Serialization;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using Ixvino.IMR.Protocol;
    using ExcelDataReader;
    using System.Data;
    using System.Reflection;
    using Ixvino.IMR.Socket;
    using System.Data.Common;
    using SharpCompress.Archives;
    using SharpCompress.Common;
    using SharpCompress.Readers;
    public class Variable : BaseApi
{
    /// <summary>
    /// Returns four counts for one upper entity, each ignoring rows with DR set: the total, plus
    /// one count for each of 协议变量, 报警变量 and 内部变量. The total has no category filter, so a row of any
    /// other category is included in varCountTotal but in none of the three per-category counts.
    /// </summary>
    public object getCountByUpper(Guid upperEntityPk)
    {
        // Guid.Empty counts as a missing argument and is rejected before any query runs.
        if (upperEntityPk == Guid.Empty)
        {
            throw new Exception("缺少参数upperEntityPk");
        }

        int varCountTotal = db.KR_VARIABLE.Where(row => row.PK_UPPER_ENTITY == upperEntityPk && row.DR == false).Count();
        int varCount_Protocol = db.KR_VARIABLE.Where(row => row.PK_UPPER_ENTITY == upperEntityPk && row.SVARCATEGORY == KR_VARIABLE_SVARCATEGORY.协议变量 && row.DR == false).Count();
        int varCount_Alarm = db.KR_VARIABLE.Where(row => row.PK_UPPER_ENTITY == upperEntityPk && row.SVARCATEGORY == KR_VARIABLE_SVARCATEGORY.报警变量 && row.DR == false).Count();
        int varCount_Internal = db.KR_VARIABLE.Where(row => row.PK_UPPER_ENTITY == upperEntityPk && row.SVARCATEGORY == KR_VARIABLE_SVARCATEGORY.内部变量 && row.DR == false).Count();

        return new { varCountTotal, varCount_Protocol, varCount_Alarm, varCount_Internal };
    }

    /// <summary>
    /// Lists the non-deleted KR_DB rows of the logged-in user's company, sorted by SDBNAME. A given
    /// pk_project narrows the list to that project, while null returns the databases of every
    /// project in the company. When nothing matches, the result is an empty list, not null.
    /// </summary>
    public List<KR_DB> GetArchiveDbList(Guid? pk_project)
    {
        List<KR_DB> kr_dblist = new List<KR_DB>();
        if (pk_project != null)
        {
            kr_dblist = db.KR_DB.Where(row => row.DR == false && row.PK_COMPANY == LoginUser.Company.PK && row.PK_PROJECT == pk_project.Value).OrderBy(row => row.SDBNAME).ToList();
        }
        else
        {
            kr_dblist = db.KR_DB.Where(row => row.DR == false && row.PK_COMPANY == LoginUser.Company.PK).OrderBy(row => row.SDBNAME).ToList();
        }

        return kr_dblist;
    }
    /// <summary>
    /// Pages through variables selected by scope. The method first builds sets of device and folder
    /// PKs from the channel, device, folder and upper-entity arguments. A variable then matches if
    /// its device is in devicePKs, or its folder is in folderpks, or it has neither a device nor a
    /// folder and belongs to pk_upper_entity. pageIndex is zero-based, and the result carries the
    /// full match count as total so the caller can draw page controls.
    /// </summary>
    public object GetListByPageWhere(int pageIndex, int pageSize = 10, Guid? pk_upper_entity = null, Guid? pk_channel = null, Guid? pk_device = null, Guid? pk_folder = null, int varcategory = -1, bool isArchive = false)
    {
        List<Guid> devicePKs = new List<Guid>();
        List<Guid> folderpks = new List<Guid>();
        List<Guid> channelpks = new List<Guid>();


        // An explicit channel only matters through the device query further down, which collects
        // the devices on that channel.
        if (pk_channel != null)
        {
            channelpks.Add(pk_channel.Value);
        }

        // An explicit device is used as given, with no check that it exists or is not deleted.
        if (pk_device != null)
        {
            devicePKs.Add(pk_device.Value);
        }

        if (pk_folder != null)
        {
            // Expands the folder into itself and its sub-folders through
            // Folder.GetFolderAndSubsetsByPK. It then adds every non-deleted channel filed under
            // any of them, so devices on those channels are reached on the next step.
            var folderList = new Folder().GetFolderAndSubsetsByPK(pk_folder.Value);
            folderpks.AddRange(folderList?.Select(row => row.PK).ToArray());
            channelpks.AddRange(db.KR_CHANNEL.Where(row => row.DR == false && row.PK_FOLDER != null && folderpks.Contains(row.PK_FOLDER.Value)).Select(row => row.PK).ToArray());
        }

        // Collects devices that sit on a collected channel and are either outside any folder or
        // inside a collected folder. For example, with only pk_channel given, folderpks is empty,
        // so only devices on that channel with PK_FOLDER null are added. With neither a channel
        // nor a folder given, channelpks is empty and this adds nothing.
        devicePKs.AddRange(db.KR_DEVICE.Where(row => row.DR == false && ((row.PK_FOLDER == null || folderpks.Contains(row.PK_FOLDER.Value)) && channelpks.Contains(row.PK_CHANNEL))).Select(row => row.PK).ToArray());

        // With an upper entity given, every non-deleted folder and device of that entity joins the
        // sets. This widens the match to the entity's whole tree.
        if (pk_upper_entity != null)
        {
            folderpks.AddRange(db.KR_FOLDER.Where(row => row.DR == false && row.PK_UPPER_ENTITY != null && row.PK_UPPER_ENTITY.Value.Equals(pk_upper_entity.Value)).Select(row => row.PK).ToArray());
            devicePKs.AddRange(db.KR_DEVICE.Where(row => row.DR == false && row.PK_UPPER_ENTITY.Equals(pk_upper_entity.Value)).Select(row => row.PK).ToArray());
        }

        // Stays null until one of the category branches below assigns a query.
        IQueryable<KR_VARIABLE> varList = null;
        // The value -1 means no category filter. Any other value is compared with the integer
        // values of the three KR_VARIABLE_SVARCATEGORY members.
        if (varcategory != -1)
        {
            if (varcategory == (int)KR_VARIABLE_SVARCATEGORY.协议变量)
            {
                if (isArchive)
                {
                    // In archive mode, only rows with BISARCHIVE true and an IARCHIVEPERIOD_VALUE
                    // set are kept. The last alternative in the OR is a conditional whose
                    // condition is the whole && chain before the '?'. So a variable with no device
                    // and no folder matches only when pk_upper_entity is given and equal to its
                    // own entity.
                    varList = db.KR_VARIABLE.Where(row => row.BISARCHIVE && row.IARCHIVEPERIOD_VALUE != null && row.DR == false && row.SVARCATEGORY == KR_VARIABLE_SVARCATEGORY.协议变量 && (pk_upper_entity != null ? row.PK_UPPER_ENTITY.Equals(pk_upper_entity.Value) : true) &&
                    ((row.PK_DEVICE != null && devicePKs.Contains(row.PK_DEVICE.Value)) || (row.PK_FOLDER != null && folderpks.Contains(row.PK_FOLDER.Value)) || (row.PK_FOLDER == null && row.PK_DEVICE == null && pk_upper_entity != null ? row.PK_UPPER_ENTITY.Equals(pk_upper_entity.Value) : false
                                                           ))).OrderBy(row => row.SVARADDRESS);
                }
                else
                {
                    varList = db.KR_VARIABLE.Where(row => row.DR == false && row.SVARCATEGORY == KR_VARIABLE_SVARCATEGORY.协议变量 && (pk_upper_entity != null ? row.PK_UPPER_ENTITY.Equals(pk_upper_entity.Value) : true) &&
                    ((row.PK_DEVICE != null && devicePKs.Contains(row.PK_DEVICE.Value)) || (row.PK_FOLDER != null && folderpks.Contains(row.PK_FOLDER.Value)) || (row.PK_FOLDER == null && row.PK_DEVICE == null && pk_upper_entity != null ? row.PK_UPPER_ENTITY.Equals(pk_upper_entity.Value) : false
                                                           ))).OrderBy(row => row.SVARADDRESS);
                }
            }

            if (varcategory == (int)KR_VARIABLE_SVARCATEGORY.内部变量)
            {
                if (isArchive)
                {
                    // Unlike the 协议变量 archive branch, the 内部变量 archive branch also requires a
                    // linked PK_DB.
                    varList = db.KR_VARIABLE.Where(row => row.BISARCHIVE && row.IARCHIVEPERIOD_VALUE != null && row.DR == false && row.PK_DB != null && row.SVARCATEGORY == KR_VARIABLE_SVARCATEGORY.内部变量 && (pk_upper_entity != null ? row.PK_UPPER_ENTITY.Equals(pk_upper_entity.Value) : true) &&
                    ((row.PK_DEVICE != null && devicePKs.Contains(row.PK_DEVICE.Value)) || (row.PK_FOLDER != null && folderpks.Contains(row.PK_FOLDER.Value)) || (row.PK_FOLDER == null && row.PK_DEVICE == null && pk_upper_entity != null ? row.PK_UPPER_ENTITY.Equals(pk_upper_entity.Value) : false
                                                           ))).OrderBy(row => row.SVARADDRESS);
                }
                else
                {
                    varList = db.KR_VARIABLE.Where(row => row.DR == false && row.SVARCATEGORY == KR_VARIABLE_SVARCATEGORY.内部变量 && (pk_upper_entity != null ? row.PK_UPPER_ENTITY.Equals(pk_upper_entity.Value) : true) &&
                    ((row.PK_DEVICE != null && devicePKs.Contains(row.PK_DEVICE.Value)) || (row.PK_FOLDER != null && folderpks.Contains(row.PK_FOLDER.Value)) || (row.PK_FOLDER == null && row.PK_DEVICE == null && pk_upper_entity != null ? row.PK_UPPER_ENTITY.Equals(pk_upper_entity.Value) : false
                                                           ))).OrderBy(row => row.SVARADDRESS);
                }
            }

            // The 报警变量 branch ignores isArchive, so archive and non-archive calls return the same
            // rows for this category.
            if (varcategory == (int)KR_VARIABLE_SVARCATEGORY.报警变量)
            {
                varList = db.KR_VARIABLE.Where(row => row.DR == false && row.SVARCATEGORY == KR_VARIABLE_SVARCATEGORY.报警变量 && (pk_upper_entity != null ? row.PK_UPPER_ENTITY.Equals(pk_upper_entity.Value) : true) &&
                ((row.PK_DEVICE != null && devicePKs.Contains(row.PK_DEVICE.Value)) || (row.PK_FOLDER != null && folderpks.Contains(row.PK_FOLDER.Value)) || (row.PK_FOLDER == null && row.PK_DEVICE == null && pk_upper_entity != null ? row.PK_UPPER_ENTITY.Equals(pk_upper_entity.Value) : false
                                               ))).OrderBy(row => row.SVARADDRESS);
            }
        }
        else
        {
            if (isArchive)
            {
                // Without a category filter, archive mode requires PK_DB, just like the 内部变量
                // branch. Rows that share an SVARADDRESS are ordered with the most recently
                // changed first.
                varList = db.KR_VARIABLE.Where(row => row.BISARCHIVE && row.IARCHIVEPERIOD_VALUE != null && row.DR == false && row.PK_DB != null && (pk_upper_entity != null ? row.PK_UPPER_ENTITY.Equals(pk_upper_entity.Value) : true) &&
                                                ((row.PK_DEVICE != null && devicePKs.Contains(row.PK_DEVICE.Value)) || (row.PK_FOLDER != null && folderpks.Contains(row.PK_FOLDER.Value)) || (row.PK_FOLDER == null && row.PK_DEVICE == null && pk_upper_entity != null ? row.PK_UPPER_ENTITY.Equals(pk_upper_entity.Value) : false
                                               ))).OrderBy(row => row.SVARADDRESS).ThenByDescending(row => row.SLASTTIME);
            }
            else
            {
                varList = db.KR_VARIABLE.Where(row => row.DR == false && (pk_upper_entity != null ? row.PK_UPPER_ENTITY.Equals(pk_upper_entity.Value) : true) &&
                                                ((row.PK_DEVICE != null && devicePKs.Contains(row.PK_DEVICE.Value)) || (row.PK_FOLDER != null && folderpks.Contains(row.PK_FOLDER.Value)) || (row.PK_FOLDER == null && row.PK_DEVICE == null && pk_upper_entity != null ? row.PK_UPPER_ENTITY.Equals(pk_upper_entity.Value) : false
                                               ))).OrderBy(row => row.SVARADDRESS).ThenByDescending(row => row.SLASTTIME);
            }
        }



        // The count runs on the full filtered query before paging, so total reflects every match
        // and not only the page returned.
        int count = varList.Count();
        var rtnvarList = new List<KR_VARIABLE>();
        // Pages past the end return an empty list with the real total. For example, 25 matches
        // with pageIndex 2 and pageSize 10 skip 20 and return 5 rows, while pageIndex 3 (30 > 25)
        // returns none.
        if (count > pageIndex * pageSize)
        {
            rtnvarList = varList.Skip(pageIndex * pageSize).Take(pageSize).ToList();
        }

        return new { list = rtnvarList, total = count, pageSize = pageSize, };
    }
    /// <summary>
    /// Searches one entity's variables in one category. The category picks the narrowing key: 协议变量
    /// narrows by devicePK and ignores folderPK, and every other category narrows by folderPK and
    /// ignores devicePK. A null or empty keyword disables text matching. Otherwise a row matches
    /// when the keyword is a substring of SVARADDRESS, SVARCODE or SVARNAME. Results are ordered by
    /// SVARADDRESS and paged like GetListByPageWhere.
    /// </summary>
    public object SearchVariableByPage(int pageIndex, Guid upperEntityPK, string keyword, int pageSize = 10, KR_VARIABLE_SVARCATEGORY category = KR_VARIABLE_SVARCATEGORY.协议变量, Guid? devicePK = null, Guid? folderPK = null)
    {
        IQueryable<KR_VARIABLE> allQuery = null;
        if (category == KR_VARIABLE_SVARCATEGORY.协议变量)
        {
            if (devicePK == null)
            {
                if (string.IsNullOrEmpty(keyword))
                {
                    allQuery = db.KR_VARIABLE.Where(row => row.DR == false && row.PK_UPPER_ENTITY == upperEntityPK && row.SVARCATEGORY == category).OrderBy(row => row.SVARADDRESS);
                }
                else
                {
                    allQuery = db.KR_VARIABLE.Where(row => row.DR == false && row.PK_UPPER_ENTITY == upperEntityPK && (row.SVARADDRESS.Contains(keyword) || row.SVARCODE.Contains(keyword) || row.SVARNAME.Contains(keyword)) && row.SVARCATEGORY == category).OrderBy(row => row.SVARADDRESS);
                }
            }
            else
            {
                if (string.IsNullOrEmpty(keyword))
                {
                    allQuery = db.KR_VARIABLE.Where(row => row.DR == false && row.PK_UPPER_ENTITY == upperEntityPK && row.SVARCATEGORY == category && row.PK_DEVICE == devicePK).OrderBy(row => row.SVARADDRESS);
                }
                else
                {
                    allQuery = db.KR_VARIABLE.Where(row => row.DR == false && row.PK_UPPER_ENTITY == upperEntityPK && row.SVARCATEGORY == category && row.PK_DEVICE == devicePK && (row.SVARADDRESS.Contains(keyword) || row.SVARCODE.Contains(keyword) || row.SVARNAME.Contains(keyword))).OrderBy(row => row.SVARADDRESS);
                }
            }
        }
        else
        {
            if (folderPK == null)
            {
                if (string.IsNullOrEmpty(keyword))
                {
                    allQuery = db.KR_VARIABLE.Where(row => row.DR == false && row.PK_UPPER_ENTITY == upperEntityPK && row.SVARCATEGORY == category).OrderBy(row => row.SVARADDRESS);
                }
                else
                {
                    allQuery = db.KR_VARIABLE.Where(row => row.DR == false && row.PK_UPPER_ENTITY == upperEntityPK && (row.SVARADDRESS.Contains(keyword) || row.SVARCODE.Contains(keyword) || row.SVARNAME.Contains(keyword)) && row.SVARCATEGORY == category).OrderBy(row => row.SVARADDRESS);
                }
            }
            else
            {
                if (string.IsNullOrEmpty(keyword))
                {
                    allQuery = db.KR_VARIABLE.Where(row => row.DR == false && row.PK_UPPER_ENTITY == upperEntityPK && row.SVARCATEGORY == category && row.PK_FOLDER == folderPK).OrderBy(row => row.SVARADDRESS);
                }
                else
                {
                    allQuery = db.KR_VARIABLE.Where(row => row.DR == false && row.PK_UPPER_ENTITY == upperEntityPK && row.SVARCATEGORY == category && row.PK_FOLDER == folderPK && (row.SVARADDRESS.Contains(keyword) || row.SVARCODE.Contains(keyword) || row.SVARNAME.Contains(keyword))).OrderBy(row => row.SVARADDRESS);
                }
            }
        }

        // Counting before Skip/Take gives the total over all matches. A pageIndex beyond the last
        // page returns an empty list.
        int count = allQuery.Count();
        var varList = new List<KR_VARIABLE>();
        if (count > pageIndex * pageSize)
        {
            varList = allQuery.Skip(pageIndex * pageSize).Take(pageSize).ToList();
        }

        return new { list = varList, total = count, pageSize = pageSize, };
    }
    /// <summary>
    /// Same branching and paging as SearchVariableByPage. Every branch also requires BISARCHIVE
    /// true, an IARCHIVEPERIOD_VALUE and a linked PK_DB, so only variables set up for archiving are
    /// returned.
    /// </summary>
    public object SearchArchiveVariableByPage(int pageIndex, Guid upperEntityPK, string keyword, int pageSize = 10, KR_VARIABLE_SVARCATEGORY category = KR_VARIABLE_SVARCATEGORY.协议变量, Guid? devicePK = null, Guid? folderPK = null)
    {
        IQueryable<KR_VARIABLE> allQuery = null;
        if (category == KR_VARIABLE_SVARCATEGORY.协议变量)
        {
            if (devicePK == null)
            {
                if (string.IsNullOrEmpty(keyword))
                {
                    allQuery = db.KR_VARIABLE.Where(row => row.DR == false && row.BISARCHIVE && row.IARCHIVEPERIOD_VALUE != null && row.PK_DB != null && row.PK_UPPER_ENTITY == upperEntityPK && row.SVARCATEGORY == category).OrderBy(row => row.SVARADDRESS);
                }
                else
                {
                    allQuery = db.KR_VARIABLE.Where(row => (row.SVARADDRESS.Contains(keyword) || row.SVARCODE.Contains(keyword) || row.SVARNAME.Contains(keyword)) && row.DR == false && row.BISARCHIVE && row.IARCHIVEPERIOD_VALUE != null && row.PK_DB != null && row.PK_UPPER_ENTITY == upperEntityPK && row.SVARCATEGORY == category).OrderBy(row => row.SVARADDRESS);
                }
            }
            else
            {
                if (string.IsNullOrEmpty(keyword))
                {
                    allQuery = db.KR_VARIABLE.Where(row => row.DR == false && row.BISARCHIVE && row.IARCHIVEPERIOD_VALUE != null && row.PK_DB != null && row.PK_UPPER_ENTITY == upperEntityPK && row.PK_DEVICE == devicePK && row.SVARCATEGORY == category).OrderBy(row => row.SVARADDRESS);
                }
                else
                {
                    allQuery = db.KR_VARIABLE.Where(row => (row.SVARADDRESS.Contains(keyword) || row.SVARCODE.Contains(keyword) || row.SVARNAME.Contains(keyword)) && row.DR == false && row.BISARCHIVE && row.IARCHIVEPERIOD_VALUE != null && row.PK_DB != null && row.PK_UPPER_ENTITY == upperEntityPK && row.PK_DEVICE == devicePK && row.SVARCATEGORY == category).OrderBy(row => row.SVARADDRESS);
                }
            }
        }
        else
        {
            if (folderPK == null)
            {
                if (string.IsNullOrEmpty(keyword))
                {
                    allQuery = db.KR_VARIABLE.Where(row => row.DR == false && row.BISARCHIVE && row.IARCHIVEPERIOD_VALUE != null && row.PK_DB != null && row.PK_UPPER_ENTITY == upperEntityPK && row.SVARCATEGORY == category).OrderBy(row => row.SVARADDRESS);
                }
                else
                {
                    allQuery = db.KR_VARIABLE.Where(row => (row.SVARADDRESS.Contains(keyword) || row.SVARCODE.Contains(keyword) || row.SVARNAME.Contains(keyword)) && row.DR == false && row.BISARCHIVE && row.IARCHIVEPERIOD_VALUE != null && row.PK_DB != null && row.PK_UPPER_ENTITY == upperEntityPK && row.SVARCATEGORY == category).OrderBy(row => row.SVARADDRESS);
                }
            }
            else
            {
                if (string.IsNullOrEmpty(keyword))
                {
                    allQuery = db.KR_VARIABLE.Where(row => row.DR == false && row.BISARCHIVE && row.IARCHIVEPERIOD_VALUE != null && row.PK_DB != null && row.PK_UPPER_ENTITY == upperEntityPK && row.PK_FOLDER == folderPK && row.SVARCATEGORY == category).OrderBy(row => row.SVARADDRESS);
                }
                else
                {
                    allQuery = db.KR_VARIABLE.Where(row => (row.SVARADDRESS.Contains(keyword) || row.SVARCODE.Contains(keyword) || row.SVARNAME.Contains(keyword)) && row.DR == false && row.BISARCHIVE && row.IARCHIVEPERIOD_VALUE != null && row.PK_DB != null && row.PK_UPPER_ENTITY == upperEntityPK && row.PK_FOLDER == folderPK && row.SVARCATEGORY == category).OrderBy(row => row.SVARADDRESS);
                }
            }
        }

        int count = allQuery.Count();
        var varList = new List<KR_VARIABLE>();
        if (count > pageIndex * pageSize)
        {
            varList = allQuery.Skip(pageIndex * pageSize).Take(pageSize).ToList();
        }

        return new { list = varList, total = count, pageSize = pageSize, };
    }
    /// <summary>
    /// For each requested project, counts non-deleted variables across the project's upper entities
    /// that the current user can reach. A project is reachable through a non-deleted
    /// KR_USER_PROJECT row within the user's company. A project with no reachable upper entity is
    /// left out of the result instead of being reported with count 0. A PK repeated in projects
    /// produces repeated entries.
    /// </summary>
    public List<object> GetByProjects(Guid[] projects)
    {
        List<object> numList = new List<object>();

        // Upper entities are loaded into memory once, so the per-project filtering below runs in
        // memory. Only the variable counts go back to db for each project.
        var upperEntityList = db.KR_UPPER_ENTITY.Where(row => row.PK_COMPANY == LoginUser.Company.PK && row.PK_PROJECT != null && !row.DR && db.KR_USER_PROJECT.Any(row2 => row2.PK_PROJECT == row.PK_PROJECT && row2.PK_USER == LoginUser.User.PK && !row2.DR)).OrderBy(row => row.SUPPERNAME).ToList();
        foreach (var pk in projects)
        {
            var pk_upper_entity = upperEntityList.Where(row => row.PK_PROJECT.Equals(pk)).Select(row => row.PK).ToArray();
            // ToArray never yields null, so the Count check is what skips projects without
            // entities.
            if (pk_upper_entity != null && pk_upper_entity.Count() > 0)
            {
                numList.Add(
                    new { pk = pk, count = db.KR_VARIABLE.Where(row => row.DR == false && pk_upper_entity.Contains(row.PK_UPPER_ENTITY)).Count() }
                );
            }
        }

        return numList;
    }

    /// <summary>
    /// Single throws when no non-deleted row has this PK, so a missing or deleted variable surfaces
    /// as an exception instead of null.
    /// </summary>
    public KR_VARIABLE GetByPK(Guid pk)
    {
        var variable = this.db.KR_VARIABLE.Single(row => row.PK == pk && row.DR == false);
        return variable;
    }

    /// <summary>
    /// Fetches the variables of one upper entity by code. A null or empty code list returns all of
    /// the entity's non-deleted variables. Codes with no match are simply absent from the result,
    /// and the result's order is whatever db returns.
    /// </summary>
    public KR_VARIABLE[] GetVariablesByCodes(string[] svarcodes, Guid pk_upper_entity)
    {
        List<KR_VARIABLE> variabelist = new List<KR_VARIABLE>();
        if (svarcodes == null || svarcodes.Length == 0)
        {
            variabelist = this.db.KR_VARIABLE.Where(row => row.PK_UPPER_ENTITY == pk_upper_entity && row.DR == false).ToList();
        }
        else
        {
            variabelist = this.db.KR_VARIABLE.Where(row => svarcodes.Contains(row.SVARCODE) && row.PK_UPPER_ENTITY == pk_upper_entity && row.DR == false).ToList();
        }

        return variabelist.ToArray();
    }

    /// <summary>
    /// Builds an unsaved template for a new variable, with an update period of 0 and the current
    /// time and login name as its input stamp. Nothing is added to db, and PK is left at its
    /// default for the caller to fill.
    /// </summary>
    public KR_VARIABLE GetNew()
    {
        var model = new KR_VARIABLE();
        model.IUPDATEPERIOD = 0;
        model.SINPUTTIME = DateTime.Now;
        model.SINPUTUSER = LoginUser.User.SLOGINNAME;
        return model;
    }

    /// <summary>
    /// Upserts a batch by PK. An existing row has its editable fields overwritten. A new row is
    /// checked for a duplicate code among stored rows and stamped before it is added. New rows are
    /// counted in count and checked against the entity's limit only after the loop. A throw from
    /// any check happens before SaveChanges, so none of the batch is saved. The return value is the
    /// SaveChanges result.
    /// </summary>
    public int BatchSave(KR_VARIABLE[] variables)
    {
        int count = 0;
        KR_UPPER_ENTITY upperEntity = null;
        // The upper entity comes from the first variable only, and its project is used for the
        // archive database lookup of every item in the batch. An empty array leaves it null, and
        // the rest of the method does no work.
        if (variables.Count() > 0)
        {
            upperEntity = this.db.KR_UPPER_ENTITY.SingleOrDefault(row => row.PK == variables[0].PK_UPPER_ENTITY);
        }

        foreach (var variable in variables)
        {
            // The lookup does not filter on DR, so a PK that matches a soft-deleted row updates
            // that row instead of adding a new one.
            var entity = this.db.KR_VARIABLE.SingleOrDefault(row => row.PK == variable.PK);

            if (entity == null)
            {
                // The duplicate-code check covers non-deleted rows of the same upper entity that
                // are already stored.
                var vCodeCount = db.KR_VARIABLE.Where(row => row.PK_UPPER_ENTITY == variable.PK_UPPER_ENTITY && row.SVARCODE == variable.SVARCODE && row.DR == false).Count();
                if (vCodeCount > 0)
                {
                    throw new Exception("变量代码不能重复");
                }
                // New rows get the login name as creator, no last-change time and a cleared DR
                // flag, whatever the client sent.
                variable.SINPUTUSER = LoginUser.User.SLOGINNAME;
                variable.SLASTTIME = null;
                variable.DR = false;
                // An archived variable is linked to its project's MONGODB KR_DB. SingleOrDefault
                // throws if the project has more than one such row. When there is none, PK_DB
                // keeps whatever value the client sent.
                if (variable.BISARCHIVE)
                {
                    var db_rtn = db.KR_DB.SingleOrDefault(row => row.PK_PROJECT == upperEntity.PK_PROJECT && row.STYPE == KR_DB_STYPE.MONGODB);
                    if (db_rtn != null)
                    {
                        variable.PK_DB = db_rtn.PK;
                    }
                }
                else
                {
                    variable.PK_DB = null;
                }
                this.db.KR_VARIABLE.Add(variable);
                entity = variable;
                ++count;
            }
            else
            {
                // Only the fields assigned below are copied. SVARCODE, PK_UPPER_ENTITY, PK_DEVICE
                // and PK_FOLDER keep their stored values, so an update cannot move or rename a
                // variable.
                entity.SVARADDRESS = variable.SVARADDRESS;
                entity.SVARNAME = variable.SVARNAME;
                entity.SVARTYPE = variable.SVARTYPE;

                entity.IARCHIVEPERIOD_VALUE = variable.IARCHIVEPERIOD_VALUE;
                entity.SARCHIVEPERIOD_TYPE = variable.SARCHIVEPERIOD_TYPE;
                entity.SARCHIVEMODE = variable.SARCHIVEMODE;
                entity.IUPDATEPERIOD = variable.IUPDATEPERIOD;
                entity.SOPCUAPATH = variable.SOPCUAPATH;
                entity.SFORMULA = variable.SFORMULA;
                // The PK_DB choice uses the incoming BISARCHIVE, and the flag itself is copied a
                // few lines later. Turning archiving off clears the database link.
                if (variable.BISARCHIVE)
                {
                    var db_rtn = db.KR_DB.SingleOrDefault(row => row.PK_PROJECT == upperEntity.PK_PROJECT && row.STYPE == KR_DB_STYPE.MONGODB);
                    if (db_rtn != null)
                    {
                        entity.PK_DB = db_rtn.PK;
                    }
                }
                else
                {
                    entity.PK_DB = null;
                }
                entity.BISARCHIVE = variable.BISARCHIVE;
                entity.SMEMO = variable.SMEMO;
                entity.SLASTTIME = DateTime.Now;
                entity.SLASTUSER = LoginUser.User.SLOGINNAME;
                entity.SALARM = variable.SALARM;
                entity.SRELIEVE = variable.SRELIEVE;
                entity.SVARCATEGORY = variable.SVARCATEGORY;
            }
        }

        // Example: with a limit of 1024, 1020 stored _1_ variables and 5 new ones in the batch,
        // canAdd is 4 and 5 > 4 throws. Updates to existing rows never count toward count.
        if (variables.Length > 0)
        {
            // A missing KR_UPPER_ENTITY_LIMIT row falls back to the default of 1024.
            var limit = this.db.KR_UPPER_ENTITY_LIMIT.SingleOrDefault(row => row.PK_UPPER_ENTITY == variables[0].PK_UPPER_ENTITY && row.DR == false);
            long varLimit = 1024;
            if (limit != null)
            {
                varLimit = limit.VAR_LIMIT;
            }
            // Only rows of category _1_ count toward the limit. Other categories do not use up
            // slots.
            int varCount = db.KR_VARIABLE.Where(row => row.PK_UPPER_ENTITY == variables[0].PK_UPPER_ENTITY && row.SVARCATEGORY == KR_VARIABLE_SVARCATEGORY._1_ && row.DR == false).Count();
            long canAdd = varLimit - varCount;
            if (count > canAdd)
            {
                throw new Exception("可添加变量数已到达上限");
            }
        }



        int rtn = this.db.SaveChanges();
        return rtn;
    }

    /// <summary>
    /// Insert-or-update of one variable by PK. A new variable must pass the duplicate-code check
    /// and find at least one free slot under the limit. It is then added exactly as received,
    /// without the stamping or archive database lookup that BatchSave does. An existing row gets
    /// the same field copy as BatchSave. The method returns the tracked entity rather than the
    /// SaveChanges count.
    /// </summary>
    public KR_VARIABLE Save(KR_VARIABLE variable)
    {
        // upperEntity is only read in the update branch, to find the project's MONGODB database
        // for archiving.
        var upperEntity = this.db.KR_UPPER_ENTITY.SingleOrDefault(row => row.PK == variable.PK_UPPER_ENTITY);
        var entity = this.db.KR_VARIABLE.SingleOrDefault(row => row.PK == variable.PK);
        if (entity == null)
        {
            var vCodeCount = db.KR_VARIABLE.Where(row => row.PK_UPPER_ENTITY == variable.PK_UPPER_ENTITY && row.SVARCODE == variable.SVARCODE && row.DR == false).Count();
            if (vCodeCount > 0)
            {
                throw new Exception("变量代码不能重复");
            }

            var limit = this.db.KR_UPPER_ENTITY_LIMIT.SingleOrDefault(row => row.PK_UPPER_ENTITY == variable.PK_UPPER_ENTITY && row.DR == false);
            long varLimit = 1024;
            if (limit != null)
            {
                varLimit = limit.VAR_LIMIT;
            }
            int varCount = db.KR_VARIABLE.Where(row => row.PK_UPPER_ENTITY == variable.PK_UPPER_ENTITY && row.SVARCATEGORY == KR_VARIABLE_SVARCATEGORY._1_ && row.DR == false).Count();
            long canAdd = varLimit - varCount;
            // Written as 1 > canAdd, this throws once free slots reach 0, e.g. 1024 stored _1_
            // rows against a limit of 1024.
            if (1 > canAdd)
            {
                throw new Exception("可添加变量数已到达上限");
            }

            this.db.KR_VARIABLE.Add(variable);
            entity = variable;
        }
        else
        {
            entity.SVARADDRESS = variable.SVARADDRESS;
            entity.SVARNAME = variable.SVARNAME;
            entity.SVARTYPE = variable.SVARTYPE;

            entity.IARCHIVEPERIOD_VALUE = variable.IARCHIVEPERIOD_VALUE;
            entity.SARCHIVEPERIOD_TYPE = variable.SARCHIVEPERIOD_TYPE;
            entity.SARCHIVEMODE = variable.SARCHIVEMODE;
            entity.IUPDATEPERIOD = variable.IUPDATEPERIOD;
            entity.SOPCUAPATH = variable.SOPCUAPATH;
            entity.SFORMULA = variable.SFORMULA;
            entity.BISARCHIVE = variable.BISARCHIVE;
            if (variable.BISARCHIVE)
            {
                var db_rtn = db.KR_DB.SingleOrDefault(row => row.PK_PROJECT == upperEntity.PK_PROJECT && row.STYPE == KR_DB_STYPE.MONGODB);
                if (db_rtn != null)
                {
                    entity.PK_DB = db_rtn.PK;
                }
            }
            else
            {
                entity.PK_DB = null;
            }

            entity.SMEMO = variable.SMEMO;
            entity.SLASTTIME = DateTime.Now;
            entity.SLASTUSER = LoginUser.User.SLOGINNAME;
            entity.SALARM = variable.SALARM;
            entity.SRELIEVE = variable.SRELIEVE;
            entity.SVARCATEGORY = variable.SVARCATEGORY;
        }

        int rtn = this.db.SaveChanges();
        return entity;
    }

    /// <summary>
    /// Soft-deletes by setting DR and stamping the last change. PKs that match nothing are ignored.
    /// Rows that are already deleted are matched too, since there is no DR filter, and get a fresh
    /// SLASTTIME. The method returns the SaveChanges count.
    /// </summary>
    public int Delete(Guid[] PK)
    {
        var variableList = db.KR_VARIABLE.Where(row => PK.Contains(row.PK)).ToList();
        foreach (var variable in variableList)
        {
            variable.DR = true;
            variable.SLASTTIME = DateTime.Now;
            variable.SLASTUSER = LoginUser.User.SLOGINNAME;
        }

        int rtn = db.SaveChanges();
        return rtn;
    }

    /// <summary>
    /// Writes the listed variables of one upper entity into a SQLite file named after the entity in
    /// the working directory, and returns that file's path. The file is recreated on each call, so
    /// a second export for the same entity replaces the first. Data moves by reflection: each
    /// ExportDbContext property whose name contains "KR_" is filled from the ExportModel property
    /// of the same name.
    /// </summary>
    public string Export(System.Guid upperpk, List<System.Guid> PK)
    {
        // GetDate fills only KR_VARIABLE in the model, so that is the only list the copy loop
        // below finds.
        ExportModel exportModel = GetDate(upperpk, PK);
        string filepath = Path.Combine(Directory.GetCurrentDirectory(), upperpk.ToString() + "ex.sqlite");

        //创建新数据库
        using (ExportDbContext subdb = new ExportDbContext(filepath))
        {
            // Deleting and then creating the database gives an empty file with the current schema
            // on every export. The first context is disposed before the copy so that the second
            // context opens the finished file.
            bool isdelete = subdb.Database.EnsureDeleted();
            bool iscreate = subdb.Database.EnsureCreated();
            subdb.Database.Migrate();
        }



        // 打开当前的数据库和新库
        PropertyInfo[] properties = typeof(ExportDbContext).GetProperties();
        using (ExportDbContext subdb = new ExportDbContext(filepath))
        {
            try
            {
                

                //遍历数据表， 复制数据到新数据库
                foreach (var property in properties)
                {
                    // 数据表属性必须包含 KR_
                    if (property.Name.IndexOf("KR_") < 0)
                        continue;

                    // Properties with no same-named ExportModel member, or whose value is not an
                    // IList, are skipped, leaving their table empty.
                    var model_property = typeof(ExportModel).GetProperty(property.Name);

                    if (model_property != null)
                    {
                        var valuelist = model_property.GetValue(exportModel) as IList;
                        if (valuelist != null)
                        {
                            // Add is found on the property's own type and called once per item on
                            // this context's instance, so the items are queued on subdb until
                            // SaveChanges.
                            var mi_add = property.PropertyType.GetMethod("Add");
                            foreach (var item in valuelist)
                            {
                                mi_add.Invoke(property.GetValue(subdb), new object[] {item});
                            }
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        continue;
                    }
                }

                int r = subdb.SaveChanges();
            }
            catch (Exception e)
            {
                // The exception is logged to the console and rethrown unchanged, so the caller
                // still sees the failure.
                Console.WriteLine(e);
                throw;
            }
        }


        return filepath;
    }

    /// <summary>
    /// Imports a SQLite file in the ExportDbContext layout into one upper entity. Non-deleted
    /// channels are walked, then their devices, then the devices' variables and protocol configs.
    /// Every channel, device and variable gets a new GUID and is re-parented to upperEntityPk with
    /// folders cleared. Only variables reached through a device on a non-deleted channel are read.
    /// Nothing is saved if any check throws, because SaveChanges runs last.
    /// </summary>
    public int ImportAll(Guid upperEntityPk, Stream file)
    {
        string temppath = Path.Combine(Directory.GetCurrentDirectory(), "temporaryfolder");
        if (!System.IO.Directory.Exists(temppath))
            System.IO.Directory.CreateDirectory(temppath);
        // A fresh GUID in the file name keeps uploads from different requests from overwriting
        // each other.
        string filepath = Path.Combine(temppath, System.Guid.NewGuid().ToString() + "in.sqlite");
        using (FileStream fs = new FileStream(filepath, FileMode.Create, FileAccess.Write))
        {
            file.CopyTo(fs);
        }

        using (ExportDbContext importDb = new ExportDbContext(filepath))
        {
            var limit = this.db.KR_UPPER_ENTITY_LIMIT.SingleOrDefault(row => row.PK_UPPER_ENTITY == upperEntityPk && row.DR == false);
            long varLimit = 1024;
            if (limit != null)
            {
                varLimit = limit.VAR_LIMIT;
            }
            // This limit check counts every non-deleted variable of the entity, in any category.
            // The import count covers every row of the file's KR_VARIABLE table, including rows
            // flagged DR. For example, a limit of 1024 with 1000 stored rows lets in at most 24.
            int varCount = db.KR_VARIABLE.Where(row => row.PK_UPPER_ENTITY == upperEntityPk && row.DR == false).Count();
            long canAdd = varLimit - varCount;
            int varImportCount = importDb.KR_VARIABLE.Count();
            if (varImportCount > canAdd)
            {
                throw new Exception("导入变量数超出可添加变量数");
            }


            DateTime now = DateTime.Now;
            var channelList = importDb.KR_CHANNEL.Where(row => row.DR == false).ToList();
            foreach (var channel in channelList)
            {
                var channelGuid = Guid.NewGuid();
                // Devices and protocol configs are found by the channel's old PK, so both lookups
                // must happen before the PK is replaced on the next lines. Moving them below that
                // assignment would find nothing.
                var devicelist = importDb.KR_DEVICE.Where(row => row.PK_CHANNEL == channel.PK && row.DR == false).ToList();
                // A protocol config shares its PK with the channel or device it belongs to.
                // Matching row.PK against channel.PK therefore finds the channel's configs.
                var protocolConfiglist = importDb.KR_PROTOCOL_CONFIG.Where(row => row.PK == channel.PK && row.DR == false).ToList();

                channel.PK = channelGuid;
                channel.PK_UPPER_ENTITY = upperEntityPk;
                channel.SLASTTIME = now;
                channel.SINPUTTIME = now;
                channel.PK_FOLDER = null;
                // Imported channels get empty creator and last-user names. Devices and variables
                // below get the current login name.
                channel.SINPUTUSER = "";
                channel.SLASTUSER = "";
                this.db.KR_CHANNEL.Add(channel);
                foreach (var device in devicelist)
                {
                    var deviceGuid = System.Guid.NewGuid();
                    // As with channels, the device's variables and configs are read with its old
                    // PK before the PK is replaced.
                    var variablelist = importDb.KR_VARIABLE.Where(row => row.PK_DEVICE == device.PK && row.DR == false).ToList();
                    var protocolConfiglistDevice = importDb.KR_PROTOCOL_CONFIG.Where(row => row.PK == device.PK && row.DR == false).ToList();
                    device.PK = deviceGuid;
                    device.PK_CHANNEL = channelGuid;
                    device.PK_UPPER_ENTITY = upperEntityPk;
                    device.PK_FOLDER = null;
                    device.SLASTTIME = now;
                    device.SINPUTTIME = now;
                    device.SINPUTUSER = LoginUser.User.SLOGINNAME;
                    device.SLASTUSER = LoginUser.User.SLOGINNAME;
                    this.db.KR_DEVICE.Add(device);
                    //一个device一个configlist
                    foreach (var variable in variablelist)
                    {
                        // Codes are checked only against variables already stored for the entity,
                        // so one clash anywhere in the file aborts the whole import.
                        var varCodeCount = db.KR_VARIABLE.Where(row => row.PK_UPPER_ENTITY == upperEntityPk && row.SVARCODE == variable.SVARCODE && row.DR == false).Count();
                        if (varCodeCount > 0)
                        {
                            throw new Exception("变量代码不能重复,导入失败");
                        }
                        variable.PK = System.Guid.NewGuid();
                        variable.PK_DEVICE = deviceGuid;
                        variable.PK_FOLDER = null;
                        variable.PK_UPPER_ENTITY = upperEntityPk;
                        variable.SLASTTIME = now;
                        variable.SINPUTTIME = now;
                        variable.SINPUTUSER = LoginUser.User.SLOGINNAME;
                        variable.SLASTUSER = LoginUser.User.SLOGINNAME;

                        this.db.KR_VARIABLE.Add(variable);
                    }


                    foreach (var protocolConfig in protocolConfiglistDevice)
                    {
                        // Giving the config the new device PK keeps the one-to-one link between
                        // the two after re-keying.
                        protocolConfig.PK = deviceGuid;
                        protocolConfig.SLASTTIME = now;
                        protocolConfig.SINPUTTIME = now;
                        protocolConfig.SINPUTUSER = LoginUser.User.SLOGINNAME;
                        protocolConfig.SLASTUSER = LoginUser.User.SLOGINNAME;

                        this.db.KR_PROTOCOL_CONFIG.Add(protocolConfig);
                    }
                }

                foreach (var protocolConfig in protocolConfiglist)
                {
                    protocolConfig.PK = channelGuid;
                    protocolConfig.SLASTTIME = now;
                    protocolConfig.SINPUTTIME = now;
                    protocolConfig.SINPUTUSER = LoginUser.User.SLOGINNAME;
                    protocolConfig.SLASTUSER = LoginUser.User.SLOGINNAME;

                    this.db.KR_PROTOCOL_CONFIG.Add(protocolConfig);
                }
            }
        }
        // importDb was disposed when its using block ended, which releases the file before it is
        // deleted.
        File.Delete(filepath);
        int rtn = this.db.SaveChanges();
        return rtn;
    }

    /// <summary>
    /// Imports variables from an Excel workbook into one upper entity, optionally tying them to a
    /// device and folder. Every row of every sheet is read, and only the very first row read is
    /// skipped as a header. Column 0 holds the category number and column 1 the code, and each
    /// category then has its own column layout, described in its branch. Returns the SaveChanges
    /// count, or -4 when a 协议变量 row has no type cell.
    /// </summary>
    private int InportByExcel(Guid upperpk, Stream file, Guid? devicepk = null,Guid? folderpk = null)
    {
        if (upperpk == Guid.Empty)
        { 
            throw new Exception("UPPERPK不能为空");
        }
       
        // The copy is named after the upper entity, so two imports for the same entity at once
        // would share one file.
        string filepath = Path.Combine(Directory.GetCurrentDirectory(), upperpk.ToString() + "in.xlsx");

        Encoding encode;
        FileStream fs_temp = new FileStream(filepath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
        try
        {
            file.CopyTo(fs_temp);
            encode = GetType(fs_temp);
        }
        finally
        {
            fs_temp.Dispose();
        }

        try
        {
            using (FileStream fs = System.IO.File.Open(filepath, FileMode.Open, FileAccess.Read))
            {
                // First throws when upperpk matches no upper entity. The project's databases are
                // loaded once, and each row's database name is matched against them in memory.
                var upper = db.KR_UPPER_ENTITY.First(row => row.PK == upperpk);
                var dblist = db.KR_DB.Where(row => row.DR == false && row.PK_PROJECT == upper.PK_PROJECT).ToList();
                var variables = new List<KR_VARIABLE>();

                // Registering the code-pages provider makes legacy code-page encodings available
                // on .NET Core, which ExcelDataReader needs for older workbook formats.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(fs))
                {
                    var limit = this.db.KR_UPPER_ENTITY_LIMIT.SingleOrDefault(row => row.PK_UPPER_ENTITY == upperpk && row.DR == false);
                    long varLimit = 1024;
                    if (limit != null)
                    {
                        varLimit = limit.VAR_LIMIT;
                    }
                    int varCount = db.KR_VARIABLE.Where(row => row.PK_UPPER_ENTITY == upperpk && row.SVARCATEGORY == KR_VARIABLE_SVARCATEGORY._1_ && row.DR == false).Count();
                    long canAdd = varLimit - varCount;
                    // RowCount is the row count of the sheet the reader is on (the first), minus
                    // one for the header. For example, 51 rows means 50 imports, and with 1000 _1_
                    // variables stored under a 1024 limit, 50 > 24 throws before any row is
                    // parsed.
                    int importCount = reader.RowCount - 1;
                    if (importCount > canAdd)
                    {
                        throw new Exception("可添加变量数已到达上限");
                    }


                    bool blHeader = true;
                    DateTime date = DateTime.Now;
                    int addNum = 0;
                    do
                    {
                        while (reader.Read())
                        {
                            // addNum counts every row read, including the header. Row n is
                            // therefore stamped n seconds after date, which gives the imported
                            // rows distinct times that increase in file order.
                            addNum++;
                            // blHeader is set once for the whole workbook, so the first row of the
                            // second and later sheets is read as data.
                            if (blHeader)
                            {
                                blHeader = false;
                            }
                            else if (VCodeCheck(reader.GetString(1), upperpk, variables))
                            {
                                var variable = new KR_VARIABLE();
                                variable.PK = System.Guid.NewGuid();
                                variable.PK_UPPER_ENTITY = upperpk;
                                variable.SVARCODE = reader.GetString(1);
                                if (devicepk != null)
                                {
                                    variable.PK_DEVICE = devicepk;
                                }
                                // Convert.ToInt32 turns a null cell into 0, so an empty category
                                // cell is checked by ConvertGory as category 0.
                                variable.SVARCATEGORY = ConvertGory(Convert.ToInt32(reader.GetValue(0)));
                                // 协议变量 columns: 2 name, 3 type number, 4 address, 5 formula, 6
                                // database name, 7 archive mode number, 8 archive period value, 9
                                // period unit number, 10 update period, 11 OPC UA path, 12 memo.
                                if (variable.SVARCATEGORY == KR_VARIABLE_SVARCATEGORY.协议变量)
                                {
                                    variable.SVARTYPE = ConvertType(Convert.ToInt32(reader.GetValue(3)));
                                    // Returning here skips SaveChanges, and the finally block
                                    // still deletes the temporary file.
                                    if (reader.GetValue(3) == null)
                                        return -4;
                                    variable.SVARNAME = reader.GetString(2);

                                    variable.SVARADDRESS = reader.GetValue(4).ToString();
                                    variable.SFORMULA = reader.GetString(5); //公式


                                    variable.BISARCHIVE = true;
                                    variable.PK_FOLDER = folderpk;
                                    // A database name that is empty or not among the project's
                                    // databases leaves PK_DB null, even though BISARCHIVE is set
                                    // to true just above.
                                    if (reader.GetString(6) != null && !reader.GetString(6).Equals("") && dblist.Exists(row => row.SDBNAME == reader.GetString(6)))
                                    {
                                        variable.PK_DB = dblist.First(row => row.SDBNAME == reader.GetString(6)).PK;
                                    }
                                    else
                                    {
                                        variable.PK_DB = null;
                                    }
                                    variable.SARCHIVEMODE = ConvertArchiveMode(Convert.ToInt32(reader.GetValue(7)));
                                    // Empty cells fall back to defaults: period value 1, period
                                    // unit SEC and update period 0.
                                    if (reader.GetValue(8) != null)
                                    {
                                        variable.IARCHIVEPERIOD_VALUE = Convert.ToInt32(reader.GetValue(8));
                                    }
                                    else
                                    {
                                        variable.IARCHIVEPERIOD_VALUE = 1;
                                    }
                                    if (reader.GetValue(9) != null)
                                    {
                                        variable.SARCHIVEPERIOD_TYPE = ConvertArchiveCycle(Convert.ToInt32(reader.GetValue(9)));
                                    }
                                    else
                                    {
                                        variable.SARCHIVEPERIOD_TYPE = KR_VARIABLE_SARCHIVEPERIOD_TYPE.SEC;
                                    }
                                    if (reader.GetValue(10) != null)
                                    {
                                        variable.IUPDATEPERIOD = Convert.ToInt32(reader.GetValue(10));
                                    }
                                    else
                                    {
                                        variable.IUPDATEPERIOD = 0;
                                    }
                                    variable.SOPCUAPATH = reader.GetString(11);
                                    variable.SMEMO = reader.GetString(12);
                                    variable.SLASTTIME = date.AddSeconds(addNum);
                                    variable.SINPUTTIME = date.AddSeconds(addNum);
                                    variable.SINPUTUSER = LoginUser.User.SLOGINNAME;
                                    variable.SLASTUSER = LoginUser.User.SLOGINNAME;
                                    variable.DR = false;
                                    variable.SALARM = "";
                                    variable.SRELIEVE = "";
                                }
                                else if (variable.SVARCATEGORY == KR_VARIABLE_SVARCATEGORY.报警变量)
                                {
                                    variable.SVARNAME = reader.GetString(2);
                                    variable.SVARADDRESS = "";
                                    variable.SFORMULA = reader.GetString(3);
                                    variable.BISARCHIVE = true;
                                    variable.SVARTYPE = KR_VARIABLE_SVARTYPE.BOOL;
                                    variable.PK_FOLDER = folderpk;
                                    if (reader.GetString(4) != null && !reader.GetString(4).Equals("") && dblist.Exists(row => row.SDBNAME == reader.GetString(4)))
                                    {
                                        variable.PK_DB = dblist.First(row => row.SDBNAME == reader.GetString(4)).PK;
                                    }
                                    else
                                    {
                                        variable.PK_DB = null;
                                    }
                                    if (reader.GetValue(5) != null)
                                    {
                                        variable.IARCHIVEPERIOD_VALUE = Convert.ToInt32(reader.GetValue(5));
                                    }
                                    else
                                    {
                                        variable.IARCHIVEPERIOD_VALUE = 1;
                                    }
                                    variable.SARCHIVEPERIOD_TYPE = KR_VARIABLE_SARCHIVEPERIOD_TYPE.SEC;
                                    variable.SALARM = reader.GetString(6);
                                    variable.SRELIEVE = reader.GetString(7);
                                    variable.SMEMO = reader.GetString(8);
                                    variable.IUPDATEPERIOD = 0;
                                    variable.SOPCUAPATH = "";
                                    variable.SLASTTIME = date.AddSeconds(addNum);
                                    variable.SINPUTTIME = date.AddSeconds(addNum);
                                    variable.SINPUTUSER = LoginUser.User.SLOGINNAME;
                                    variable.SLASTUSER = LoginUser.User.SLOGINNAME;
                                    variable.DR = false;
                                }
                                else if (variable.SVARCATEGORY == KR_VARIABLE_SVARCATEGORY.内部变量)
                                {
                                    variable.PK_FOLDER = folderpk;
                                    variable.SVARNAME = reader.GetString(2);
                                    variable.SVARTYPE = ConvertType(Convert.ToInt32(reader.GetValue(3)));
                                    variable.SVARADDRESS = "";
                                    variable.SFORMULA = reader.GetString(4);
                                    variable.BISARCHIVE = true;
                                    if (reader.GetString(5) != null && !reader.GetString(5).Equals("") && dblist.Exists(row => row.SDBNAME == reader.GetString(5)))
                                    {
                                        variable.PK_DB = dblist.First(row => row.SDBNAME == reader.GetString(5)).PK;
                                    }
                                    else
                                    {
                                        variable.PK_DB = null;
                                    }
                                    variable.SARCHIVEMODE = ConvertArchiveMode(Convert.ToInt32(reader.GetValue(6)));
                                    if (reader.GetValue(7) != null)
                                    {
                                        variable.IARCHIVEPERIOD_VALUE = Convert.ToInt32(reader.GetValue(7));
                                    }
                                    else
                                    {
                                        variable.IARCHIVEPERIOD_VALUE = 1;
                                    }
                                    if (reader.GetValue(8) != null)
                                    {
                                        variable.SARCHIVEPERIOD_TYPE = ConvertArchiveCycle(Convert.ToInt32(reader.GetValue(8)));
                                    }
                                    else
                                    {
                                        variable.SARCHIVEPERIOD_TYPE = KR_VARIABLE_SARCHIVEPERIOD_TYPE.SEC;
                                    }

                                    variable.SALARM = "";
                                    variable.SRELIEVE = "";
                                    variable.SMEMO = reader.GetString(10);
                                    variable.IUPDATEPERIOD = 0;
                                    variable.SOPCUAPATH = "";
                                    variable.SLASTTIME = date.AddSeconds(addNum);
                                    variable.SINPUTTIME = date.AddSeconds(addNum);
                                    variable.SINPUTUSER = LoginUser.User.SLOGINNAME;
                                    variable.SLASTUSER = LoginUser.User.SLOGINNAME;
                                    variable.DR = false;
                                }

                                // The variable also goes into the local list so that VCodeCheck
                                // rejects a second row in the same file with the same code.
                                this.db.KR_VARIABLE.Add(variable);
                                variables.Add(variable);
                            }
                            else
                                throw new Exception("导入的变量存在不正确的标识或变量代码重复！");
                        }
                    } while (reader.NextResult());

                }
            }

            var rtn = this.db.SaveChanges();
            return rtn;

        }
        catch (Exception ex)
        {
            throw ex;
        }
        finally
        {
            // The finally block removes the copied workbook on success, on an exception and on the
            // -4 return.
            System.IO.File.Delete(filepath);
        }
    }

    /// <summary>
    /// Imports variables from a CSV file into one upper entity and, optionally, one device. The
    /// header line is skipped, and each later line is split by strToAry. Columns are: 0 type name,
    /// 1 category name, 2 code, 3 name, 4 address, 5 formula, 6 database name, 7 period value, 8
    /// period unit text, 9 archive mode text, 10 update period, 11 OPC UA path, 12 memo. Type and
    /// category text are upper-cased before conversion.
    /// </summary>
    private int InportByCsv(Guid upperpk, Stream file, Guid? devicepk = null)
    {
        string filepath = Path.Combine(Directory.GetCurrentDirectory(), upperpk.ToString() + "in.csv");

        Encoding encode;
        using (FileStream fs_temp = new FileStream(filepath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
        {
            file.CopyTo(fs_temp);
            encode = GetType(fs_temp);
        }


        using (StreamReader reader = new StreamReader(new FileStream(filepath, FileMode.Open, FileAccess.Read), encode))
        {
            var variables = new List<KR_VARIABLE>();
            var date = DateTime.Now;
            var line = "";
            bool blHeader = true;

            var upper = db.KR_UPPER_ENTITY.First(row => row.PK == upperpk);
            var dblist = db.KR_DB.Where(row => row.DR == false && row.PK_PROJECT == upper.PK_PROJECT).ToList();

            int addNum = 0;
            while ((line = reader.ReadLine()) != null)
            {
                // As in the Excel import, addNum includes the header line, so line n is stamped n
                // seconds after date.
                addNum++;
                if (blHeader)
                {
                    blHeader = false;
                    continue;
                }
                // Fields 0 through 12 are read without a length check, so a line must split into
                // at least 13 fields.
                string[] arr = strToAry(line);
                if(VCodeCheck(arr[2].ToString(),upperpk,variables))
                {
                    var variable = new KR_VARIABLE();
                    variable.PK = System.Guid.NewGuid();
                    variable.PK_UPPER_ENTITY = upperpk;
                    variable.PK_DEVICE = devicepk;
                    variable.SVARTYPE = ConvertType(arr[0].ToString().ToUpper());
                    variable.SVARCATEGORY = ConvertGory(arr[1].ToString().ToUpper());

                    variable.SVARCODE = arr[2].ToString();
                    // An empty name returns -4 before SaveChanges, so no row from the file is
                    // saved.
                    if (arr[3].ToString() == "")
                        return -4;
                    variable.SVARNAME = arr[3].ToString();
                    variable.SVARADDRESS = arr[4].ToString();
                    variable.SFORMULA = arr[5].ToString();

                    variable.BISARCHIVE = true;

                    // A database name is matched against the project's KR_DB names. An empty or
                    // unknown name leaves the variable archived with no database.
                    if (!arr[6].Equals("") && dblist.Exists(row => row.SDBNAME == arr[6].ToString()))
                    {
                        variable.PK_DB = dblist.First(row => row.SDBNAME == arr[6].ToString()).PK;
                    }
                    else
                        variable.PK_DB = null;

                    variable.SARCHIVEMODE = ConvertArchiveMode(arr[9].ToString());
                    // Empty period, unit or update-period fields leave the values the new
                    // KR_VARIABLE was constructed with.
                    if (arr[7].ToString() != "")
                        variable.IARCHIVEPERIOD_VALUE = Convert.ToInt32(arr[7]);
                    if (arr[8].ToString() != "")
                    {
                        variable.SARCHIVEPERIOD_TYPE = ConvertArchiveCycle(arr[8].ToString());
                    }


                    if (arr[10].ToString() != "")
                        variable.IUPDATEPERIOD = Convert.ToInt32(arr[10]);
                    if (arr[11] != null)
                        variable.SOPCUAPATH = arr[11].ToString();
                    if (arr[12] != null)
                        variable.SMEMO = arr[12].ToString();
                    variable.SLASTTIME = date.AddSeconds(addNum);
                    variable.SINPUTTIME = date.AddSeconds(addNum);
                    variable.SINPUTUSER = LoginUser.User.SLOGINNAME;
                    variable.SLASTUSER = LoginUser.User.SLOGINNAME;

                    variable.DR = false;
                    variable.SALARM = "";
                    variable.SRELIEVE = "";
                    this.db.KR_VARIABLE.Add(variable);

                }
                else
                    throw new Exception("导入的变量存在不正确的标识或变量代码重复！");
            }
        }
        File.Delete(filepath);
        int rtn = this.db.SaveChanges();
        return rtn;
    }

    /// <summary>
    /// Accepts a code only if it passes three tests in order: the identifier pattern, no
    /// non-deleted stored variable of the same entity with that code, and no pending variable in
    /// the current import list with that code. A null code makes Regex.Matches throw
    /// ArgumentNullException instead of returning false.
    /// </summary>
    private bool VCodeCheck(string vcode,Guid upperpk, List<KR_VARIABLE> variableToBeImportList)
    {
        // The pattern needs at least two characters. The first must be a letter, underscore or
        // '$', and the last may not be '$'. For example, "a1" and "$x" pass, while "a", "1a" and
        // "a$" fail.
        const string pattern = @"^[A-Za-z_$]+[A-Za-z_0-9]+$";
        // 正则判断变量名称标识
        if (Regex.Matches(vcode, pattern).Count == 0)
        {
            return false;
        }
        //数据库检查变量代码是否已存在
        var vars = db.KR_VARIABLE.Where(row =>  row.PK_UPPER_ENTITY.Equals(upperpk)&&row.SVARCODE==vcode && row.DR == false).ToArray();
        if ( vars.Count() >= 1)
        {
            return false;
        }
        //检查导入文件是否有重复
        if (variableToBeImportList.Where(row => row.SVARCODE == vcode).Count() >= 1)
        {
            return false;
        }
        return true;
    }
    /// <summary>
    /// Maps archive-mode text from CSV cells. Only the two exact strings are accepted, and any
    /// other text, including an empty field, throws.
    /// </summary>
    private KR_VARIABLE_SARCHIVEMODE ConvertArchiveMode(string vmode)
    {
        switch (vmode)
        {
            case "实时":
                return KR_VARIABLE_SARCHIVEMODE.REAL;
            case "累计":
                return KR_VARIABLE_SARCHIVEMODE.ACC;
            default:
                throw new Exception("导入的变量存在无法识别的变量归档模式！");
        }
    }

    /// <summary>
    /// Excel cells carry the numeric value. Enum.IsDefined accepts only values declared on
    /// KR_VARIABLE_SARCHIVEMODE, and any other number throws.
    /// </summary>
    private KR_VARIABLE_SARCHIVEMODE ConvertArchiveMode(int vmode)
    {
        if (Enum.IsDefined(typeof(KR_VARIABLE_SARCHIVEMODE), vmode))
        {
            return (KR_VARIABLE_SARCHIVEMODE)Enum.ToObject(typeof(KR_VARIABLE_SARCHIVEMODE), vmode);
        }
        else
            throw new Exception("导入的变量存在无法识别的变量归档模式！");
    }

    /// <summary>
    /// Exact-match mapping of the three unit texts. The exception message for unknown text is the
    /// same one ConvertArchiveMode uses.
    /// </summary>
    private KR_VARIABLE_SARCHIVEPERIOD_TYPE ConvertArchiveCycle(string vcycle)
    {
        switch (vcycle)
        {
            case "分钟":
                return KR_VARIABLE_SARCHIVEPERIOD_TYPE.MIN;
            case "小时":
                return KR_VARIABLE_SARCHIVEPERIOD_TYPE.HOUR;
            case "秒":
                return KR_VARIABLE_SARCHIVEPERIOD_TYPE.SEC;
            default:
                throw new Exception("导入的变量存在无法识别的变量归档模式！");
        }
    }

    /// <summary>
    /// Numeric counterpart used by the Excel import. Values not declared on
    /// KR_VARIABLE_SARCHIVEPERIOD_TYPE throw.
    /// </summary>
    private KR_VARIABLE_SARCHIVEPERIOD_TYPE ConvertArchiveCycle(int vcycle)
    {
        if (Enum.IsDefined(typeof(KR_VARIABLE_SARCHIVEPERIOD_TYPE), vcycle))
        {
            return (KR_VARIABLE_SARCHIVEPERIOD_TYPE)Enum.ToObject(typeof(KR_VARIABLE_SARCHIVEPERIOD_TYPE), vcycle);
        }
        else
            throw new Exception("导入的变量存在无法识别的变量归档模式！");
    }

    /// <summary>
    /// Maps the three category names exactly. The CSV import upper-cases the text first, which does
    /// not change these names.
    /// </summary>
    private KR_VARIABLE_SVARCATEGORY ConvertGory(string vgory)
    {
        switch (vgory)
        {
            case "协议变量":
                return KR_VARIABLE_SVARCATEGORY.协议变量;
            case "内部变量":
                return KR_VARIABLE_SVARCATEGORY.内部变量;
            case "报警变量":
                return KR_VARIABLE_SVARCATEGORY.报警变量;
            default:
                throw new Exception("导入的变量存在无法识别的变量类别！");
        }
    }

    /// <summary>
    /// Numeric category from Excel column 0. Any declared KR_VARIABLE_SVARCATEGORY value passes,
    /// including _1_. A row whose category matches none of the three branches in InportByExcel is
    /// added with only its PK, code, entity and device set.
    /// </summary>
    private KR_VARIABLE_SVARCATEGORY  ConvertGory(int vgory)
    {
        if (Enum.IsDefined(typeof(KR_VARIABLE_SVARCATEGORY), vgory))
        {
            return (KR_VARIABLE_SVARCATEGORY)Enum.ToObject(typeof(KR_VARIABLE_SVARCATEGORY), vgory);
        }
        else
            throw new Exception("导入的变量存在无法识别的变量类别！");
    }

    /// <summary>
    /// Case-sensitive match on the type name. The CSV caller upper-cases first, so "float" becomes
    /// "FLOAT" and is accepted, while an unlisted name throws.
    /// </summary>
    private KR_VARIABLE_SVARTYPE ConvertType(string vtype)
    {
        switch (vtype)
        {
            case "BOOL":
                return KR_VARIABLE_SVARTYPE.BOOL;
            case "BYTE":
                return KR_VARIABLE_SVARTYPE.BYTE;
            case "DATE":
                return KR_VARIABLE_SVARTYPE.DATE;
            case "DOUBLE":
                return KR_VARIABLE_SVARTYPE.DOUBLE;
            case "DWORD":
                return KR_VARIABLE_SVARTYPE.DWORD;
            case "FLOAT":
                return KR_VARIABLE_SVARTYPE.FLOAT;
            case "IEEE754":
                return KR_VARIABLE_SVARTYPE.IEEE754;
            case "INT":
                return KR_VARIABLE_SVARTYPE.INT;
            case "LONG":
                return KR_VARIABLE_SVARTYPE.LONG;
            case "SHORT":
                return KR_VARIABLE_SVARTYPE.SHORT;
            case "STRING":
                return KR_VARIABLE_SVARTYPE.STRING;
            case "ULONG":
                return KR_VARIABLE_SVARTYPE.ULONG;
            case "WORD":
                return KR_VARIABLE_SVARTYPE.WORD;
            default:
                throw new Exception("导入的变量存在无法识别的变量类型！");
        }
    }

    /// <summary>
    /// Numeric type from Excel. Only values declared on KR_VARIABLE_SVARTYPE are accepted.
    /// </summary>
    private KR_VARIABLE_SVARTYPE ConvertType(int vtype)
    {
        if (Enum.IsDefined(typeof(KR_VARIABLE_SVARTYPE), vtype))
        {
            return (KR_VARIABLE_SVARTYPE)Enum.ToObject(typeof(KR_VARIABLE_SVARTYPE), vtype);
        }
        else
            throw new Exception("导入的变量存在无法识别的变量类型！");
    }

    /// <summary>
    /// The public import entry point routes every upload to the Excel reader.
    /// </summary>
    public int Inport(Guid upperpk, Stream file, Guid? devicepk = null, Guid? folderpk=null)
    {
       return InportByExcel(upperpk, file, devicepk, folderpk);
    }
    /// <summary>
    /// 将Csv文件的一行转变为数组
    /// </summary>
    /// <param name="strLine"></param>
    /// <returns></returns>
    private string[] strToAry(string strLine)
    {
        string strlist = "";
        int csvskip = 0;
        ArrayList AList = new ArrayList();
        for (int i = 0; i <= strLine.Length - 1; i++)
        {
            string _s = strLine.Substring(i, 1);//一个一个字的读
            if (_s == "\"")
            {
                csvskip = csvskip + 1;
            }
            if (csvskip == 2)
            {
                csvskip = 0;
            }
            if (_s == "," && csvskip == 0)
            {
                AList.Add(strlist.TrimStart('"').TrimEnd('"'));
                strlist = "";
            }
            else
            {
                strlist = strlist + _s;
            }
        }
        // The last field is added without quote trimming, so a quoted final field keeps its
        // quotes.
        if (strlist.Length > 0)
            AList.Add(strlist);
        // A trailing comma leaves strlist empty after the loop, so the empty last field is added
        // here explicitly. For example, a,b, gives a, b and an empty string. An empty line throws
        // here, because Last has no element to return.
        if (strLine.Last() == ',')
        {
            AList.Add("");
        }
        return (string[])AList.ToArray(typeof(string));
    }

    /// <summary>
    /// Returns the public property names of KR_VARIABLE, each followed by '#', e.g.
    /// "PK#SVARCODE#…". GetProperties guarantees no order, so callers should not rely on column
    /// order.
    /// </summary>
    public string ExportTemp()
    {
        var builder = new StringBuilder();
        var type = new KR_VARIABLE().GetType();
        foreach (var propertyInfo in type.GetProperties())
        {
            builder.Append(propertyInfo.Name + "#");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Collects the listed variables of one upper entity into an ExportModel. PKs belonging to
    /// another entity are dropped. There is no DR filter, so a listed soft-deleted variable is
    /// exported too. Only the KR_VARIABLE list is set.
    /// </summary>
    public ExportModel GetDate(Guid upperpk, List<Guid> listguid)
    {
        List<KR_VARIABLE> kr_variable = db.KR_VARIABLE.Where(row => row.PK_UPPER_ENTITY == upperpk && listguid.Contains(row.PK)).ToList();
        ExportModel rtn = new ExportModel { KR_VARIABLE = kr_variable };
        return rtn;
    }

    /// <summary>
    /// Chooses a text encoding for the stream by reading its bytes from the current position to the
    /// end. IsUTF8Bytes is tried first, and plain ASCII bytes also pass it, so ASCII text comes
    /// back as UTF8. The two fixed three-byte prefixes pick BigEndianUnicode or Unicode, and
    /// anything else stays ASCII. Closing r also closes fs, so the stream is unusable after this
    /// call.
    /// </summary>
    public static Encoding GetType(FileStream fs)
    {
        byte[] Unicode = new byte[] { 0xFF, 0xFE, 0x41 };
        byte[] UnicodeBIG = new byte[] { 0xFE, 0xFF, 0x00 };
        byte[] UTF8 = new byte[] { 0xEF, 0xBB, 0xBF }; //带BOM

        Encoding reVal = Encoding.ASCII;
        BinaryReader r = new BinaryReader(fs, System.Text.Encoding.ASCII);
        int i;
        // Going through the string form caps the read at int range. A length above int.MaxValue
        // fails to parse and leaves i at 0.
        int.TryParse(fs.Length.ToString(), out i);
        byte[] ss = r.ReadBytes(i);

        if (IsUTF8Bytes(ss) || (ss[0] == 0xEF && ss[1] == 0xBB && ss[2] == 0xBF))
        {
            reVal = Encoding.UTF8;
        }
        else if (ss[0] == 0xFE && ss[1] == 0xFF && ss[2] == 0x00)
        {
            reVal = Encoding.BigEndianUnicode;
        }
        else if (ss[0] == 0xFF && ss[1] == 0xFE && ss[2] == 0x41)
        {
            reVal = Encoding.Unicode;
        }
        r.Close();
        return reVal;
    }

    /// <summary>
    /// Checks whether the bytes form a valid UTF-8 sequence. A lead byte's run of 1 bits sets how
    /// many bytes its character has, and each continuation byte must start with the bits 10.
    /// Example: 0xE4 has three leading 1 bits, so charByteCounter becomes 3, and the next two bytes
    /// must each match 10xxxxxx, counting it back down to 1. A stray 0x80 as a lead byte leaves the
    /// counter at 1 and returns false.
    /// </summary>
    private static bool IsUTF8Bytes(byte[] data)
    {
        int charByteCounter = 1; //计算当前正分析的字符应还有的字节数
        byte curByte; //当前分析的字节.
        for (int i = 0; i < data.Length; i++)
        {
            curByte = data[i];
            if (charByteCounter == 1)
            {
                if (curByte >= 0x80)
                {
                    //判断当前字节是否为1xxxxxxx,是则需要判断
                    while (((curByte <<= 1) & 0x80) != 0)
                    {
                        charByteCounter++;
                    }
                    //标记位首位若为非0 则至少以2个1开始 如:110XXXXx 1110XXXx 11110XXX 111110XX 1111110X
                    //32为UTF8只有到 1111110X 所以2 <= n <= 6   如果 n = 1则可能不是UTF-8编码  
                    if (charByteCounter == 1 || charByteCounter > 6)
                    {
                        return false;
                    }
                }
            }
            else
            {
                //若是UTF-8 此时第一位必须为1
                if ((curByte & 0xC0) != 0x80)
                {
                    return false;
                }
                charByteCounter--;
            }
        }
        // Data that ends partway through a multi-byte character throws instead of returning false.
        if (charByteCounter > 1)
        {
            throw new Exception("非预期的byte格式");
        }
        return true;
    }

    /// <summary>
    /// For every non-deleted device of one fixed upper entity, loads the protocol config that
    /// shares the device's PK. Single throws if it is missing. The method then sets Value to "3" on
    /// each JSON item whose Label is "32位整型解码顺序" and writes the list back to SCONFIG. Configs
    /// without that label are still re-serialized and reassigned. One SaveChanges stores all of
    /// them.
    /// </summary>
    public int updateAtcy()
    {
        var deviceList = db.KR_DEVICE.Where(row => row.PK_UPPER_ENTITY == new Guid("bfb4905e-e6b3-4262-90d6-eac674f91be0") && row.DR == false).ToList();

        foreach (var device in deviceList)
        {
          var configModel = db.KR_PROTOCOL_CONFIG.Single(row =>row.PK == device.PK);         
          var configOldList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ConfigModel>>(configModel.SCONFIG);

            foreach (var item in configOldList)
            {
                if (item.Label == "32位整型解码顺序")
                {
                    item.Value = "3";
                }
            }
            string modelsJson = JsonConvert.SerializeObject(configOldList);
            configModel.SCONFIG = modelsJson;
        }

        int rtn = db.SaveChanges();
        return rtn;
    }
        /// <summary>
        /// Sets scaling formulas on variables of the given channel's devices under one fixed upper
        /// entity. The fourth '_'-separated part of SVARCODE picks the factor: 0.1 for the voltage,
        /// current and power suffixes listed, 0.001 for the PF group and 0.01 for F. For example,
        /// "A_B_C_UA" becomes "A_B_C_UA*0.1". Other suffixes keep their formula. All changes are
        /// saved together.
        /// </summary>
        public int addPZFormular(Guid channelID)
        {
            var devicelist = db.KR_DEVICE.Where(row => row.PK_UPPER_ENTITY == new Guid("aa45143e-c85d-46c9-9d28-883dd927a12c")
            && row.PK_CHANNEL == channelID
            && row.DR == false); ;

            foreach (var device in devicelist)
            {
                var variablelist = db.KR_VARIABLE.Where(row => row.PK_UPPER_ENTITY == new Guid("aa45143e-c85d-46c9-9d28-883dd927a12c")
            && row.PK_DEVICE == device.PK
            && row.DR == false);
                foreach (var variable in variablelist)
                {
                // Codes with fewer than four parts have no index 3 and are skipped before it is
                // read.
                if (variable.SVARCODE.Split("_").Length < 4)
                    continue;
                string endStr = variable.SVARCODE.Split("_")[3];

                    switch (endStr)
                    {
                        case "UA":
                        variable.SFORMULA = variable.SVARCODE + "*0.1";
                        break;
                        case "UB":
                        variable.SFORMULA = variable.SVARCODE + "*0.1";
                        break;
                        case "UC":
                        variable.SFORMULA = variable.SVARCODE + "*0.1";
                        break;
                        case "UAB":
                        variable.SFORMULA = variable.SVARCODE + "*0.1";
                        break;
                        case "UBC":
                        variable.SFORMULA = variable.SVARCODE + "*0.1";
                        break;
                        case "UAC":
                        variable.SFORMULA = variable.SVARCODE + "*0.1";
                        break;
                        case "IA":
                        variable.SFORMULA = variable.SVARCODE + "*0.1";
                        break;
                        case "IB":
                        variable.SFORMULA = variable.SVARCODE + "*0.1";
                        break;
                        case "IC":
                        variable.SFORMULA = variable.SVARCODE + "*0.1";
                        break;
                        case "PA":
                        variable.SFORMULA = variable.SVARCODE + "*0.1";
                        break;
                        case "PB":
                        variable.SFORMULA = variable.SVARCODE + "*0.1";
                        break;
                        case "PC":
                        variable.SFORMULA = variable.SVARCODE + "*0.1";
                        break;
                        case "P":
                        variable.SFORMULA = variable.SVARCODE + "*0.1";
                        break;
                        case "QA":
                        variable.SFORMULA = variable.SVARCODE + "*0.1";
                        break;
                        case "QB":
                        variable.SFORMULA = variable.SVARCODE + "*0.1";
                        break;
                        case "QC":
                        variable.SFORMULA = variable.SVARCODE + "*0.1";
                        break;
                        case "Q":
                        variable.SFORMULA = variable.SVARCODE + "*0.1";
                        break;
                        case "PFA":
                        variable.SFORMULA = variable.SVARCODE + "*0.001";
                        break;
                        case "PFB":
                        variable.SFORMULA = variable.SVARCODE + "*0.001";
                        break;
                        case "PFC":
                        variable.SFORMULA = variable.SVARCODE + "*0.001";
                        break;
                        case "PF":
                        variable.SFORMULA = variable.SVARCODE + "*0.001";
                        break;
                        case "SA":
                        variable.SFORMULA = variable.SVARCODE + "*0.1";
                        break;
                        case "SB":
                        variable.SFORMULA = variable.SVARCODE + "*0.1";
                        break;
                        case "SC":
                        variable.SFORMULA = variable.SVARCODE + "*0.1";
                        break;
                        case "S":
                        variable.SFORMULA = variable.SVARCODE + "*0.1";
                        break;
                        case "F":
                        variable.SFORMULA = variable.SVARCODE + "*0.01";
                        break;
                    }
                }
            }

            int rtn = db.SaveChanges();
            return rtn;
        }
    }
}
