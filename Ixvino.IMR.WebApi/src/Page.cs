/*
 * Stores, queries and copies pages of an upper entity through the db context, and builds the
 * JavaScript each page runs. Save and BatchSave check that page codes are unique and that the
 * entity's page quota is not exceeded. Deletes only set DR, and a page's content and events are
 * flagged along with it. A page's content row shares the page's PK, while its events point back
 * through PK_PAGE; most writers also stamp SLASTTIME and SLASTUSER from LoginUser before one
 * SaveChanges. Pages, with their content and events, can move through a SQLite file via
 * ExportDbContext, or to and from company page templates.
 */
using Ixvino.IMR.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Newtonsoft.Json;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore;
using System.Reflection;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace Ixvino.IMR.WebApi
{
    /// <summary>
    /// Every method reads and writes through the shared db context and takes the acting user from
    /// LoginUser.User. Soft-deleted rows carry DR == true, and the list and lookup queries filter
    /// on DR == false.
    /// </summary>
    public class Page : BaseApi
    {
        /// <summary>
        /// A null pk_upper_entity returns every non-deleted page across all upper entities.
        /// Otherwise only that entity's pages are returned. Both branches are sorted by SPAGECODE,
        /// so the order stays stable between calls.
        /// </summary>
        public List<KR_PAGE> GetAll(Guid? pk_upper_entity = null)
        {
            // The two branches differ only in the upper-entity filter. They share this variable so
            // that one materialisation step follows.
            IQueryable<KR_PAGE> table;
            if (pk_upper_entity != null)
                table = db.KR_PAGE.Where(m => m.DR == false && pk_upper_entity.Value.Equals(m.PK_UPPER_ENTITY)).OrderBy(m=>m.SPAGECODE);
            else
                table = db.KR_PAGE.Where(m => m.DR == false).OrderBy(m => m.SPAGECODE);
            // ToList runs the query now, so the caller gets a detached list rather than a live
            // IQueryable.
            List<KR_PAGE> list = (from row in table
                                  select row).ToList();
            return list;
        }

        /// <summary>
        /// 分页获取列表
        /// </summary>
        /// <param name="pk_upper_entity">项目主键，null时为获取用户所有项目列表</param>
        /// <param name="pageIndex">页号，从0开始</param>
        /// <param name="pageSize">每页的数量，默认为10个每页</param>
        public object GetList(int pageIndex, int pageSize = 10, Guid? pk_upper_entity = null)
        {
            // Starts empty so that a page index beyond the data yields an empty list instead of
            // null.
            List<KR_PAGE> listPage = new List<KR_PAGE>();
            // Holds the total number of matching rows, not the size of the returned page; clients
            // use it with pageSize to work out the page count.
            int totle = 0;
            IQueryable<KR_PAGE> table;
            if (pk_upper_entity != null)
                table = db.KR_PAGE.Where(row => row.DR == false && pk_upper_entity.Value.Equals(row.PK_UPPER_ENTITY)).OrderBy(m => m.SPAGECODE);
            else
                table = db.KR_PAGE.Where(row => row.DR == false ).OrderBy(m => m.SPAGECODE);
            // Count runs as its own query before Skip/Take, so the total reflects every match and
            // not just this page.
            totle = table.Count();
            // The Skip/Take query runs only if the requested page starts inside the data. Example:
            // pageSize 10, pageIndex 2, totle 20 gives 20 > 20 false, so the list stays empty
            // while totle still reports 20. With totle 25 it skips 20 and returns 5 rows.
            if (totle > pageIndex * pageSize)
            {
                //将数据放到数组里
                listPage = (from page in table.Skip(pageIndex * pageSize).Take(pageSize) select page).ToList();
            }
            // An anonymous object is returned, so the JSON shape has three properties: list, totle
            // and pageSize.
            return new { list = listPage, totle = totle, pageSize = pageSize };
        }

        /// <summary>
        /// 按文件夹获取分页列表
        /// </summary>
        /// <param name="pk_folder">文件夹主键</param>
        /// <param name="pageIndex">页号，从0开始</param>
        /// <param name="pageSize">每页的数量，默认为10个每页</param>
        public object GetListByFolder(Guid pk_folder, int pageIndex, int pageSize = 10)
        {
            // A fresh Folder API object resolves the folder set; the folder query runs there and
            // not through this class's db.
            Folder folderWebApi = new Folder();
            // The PKs of every folder in this returned list are used as the filter below.
            List<KR_FOLDER> folders = folderWebApi.GetFolderAndSubsetsByPK(pk_folder);
            int totle = 0;
            List<KR_PAGE> listPage = new List<KR_PAGE>();
            // If no folders are returned, the method skips the query and returns an empty list
            // with totle 0.
            if (null != folders && folders.Count > 0)
            {
                // The Guid list is passed to Contains, which EF Core turns into an IN clause over
                // PK_FOLDER.
                List<Guid> pk_folders = new List<Guid>();
                folders.ForEach(f => pk_folders.Add(f.PK));
                IOrderedQueryable<KR_PAGE> table;
                // Pages with no folder (PK_FOLDER null) are excluded by the HasValue test before
                // Contains is checked.
                table = db.KR_PAGE.Where(row => row.DR == false && row.PK_FOLDER.HasValue && pk_folders.Contains(row.PK_FOLDER.Value)).OrderBy(m => m.SPAGECODE);

                // The paging rule matches GetList: the count comes first, and Skip/Take runs only
                // when pageIndex * pageSize is below the total.
                totle = table.Count();
                if (totle > pageIndex * pageSize)
                {
                    //将数据放到数组里
                    listPage = (from page in table.Skip(pageIndex * pageSize).Take(pageSize) select page).ToList();
                }
            }
            // Same result shape as GetList, so callers can treat both lists alike.
            return new { list = listPage, totle = totle, pageSize = pageSize };
        }

        /// <summary>
        /// 通过ID获取项目
        /// </summary>
        public KR_PAGE GetByPK(Guid pk)
        {
            // Single throws if no non-deleted page has this PK, so callers get an exception rather
            // than null for a missing or deleted page.
            KR_PAGE model = (from row in db.KR_PAGE where row.PK == pk && row.DR == false select row).Single();
            return model;
        }
        /// <summary>
        /// 通过页面Code获取
        /// </summary>
        public KR_PAGE GetByCode(Guid pk_upper_entity, string spagecode)
        {
            // Codes are unique only within one upper entity, so both keys are needed. Single
            // throws if no row matches, and also if more than one does.
            KR_PAGE model = (from row in db.KR_PAGE where row.PK_UPPER_ENTITY == pk_upper_entity && row.SPAGECODE == spagecode && row.DR == false select row).Single();
            return model;
        }

        /// <summary>
        /// 获取一个页面信息
        /// </summary>
        public KR_PAGE GetNew()
        {
            // The page is only created and stamped here, not added to the context or saved; it
            // comes back to Save later as a new row.
            KR_PAGE page = new KR_PAGE();
            page.SINPUTTIME = DateTime.Now;
            // The login name recorded here later lets Save tell who created the page.
            page.SINPUTUSER = LoginUser.User.SLOGINNAME;
            return page;
        }

        /// <summary>
        /// 保存
        /// </summary>
        public KR_PAGE Save(KR_PAGE page)
        {
            // The PK is looked up without a DR filter, so a soft-deleted page with this PK is
            // updated, not re-added.
            KR_PAGE model = (from row in db.KR_PAGE where row.PK == page.PK select row).SingleOrDefault();

            // Other non-deleted pages in the same upper entity with the same code; the page's own
            // row is excluded by PK, so re-saving unchanged code passes.
            var pages = (from row in db.KR_PAGE where row.DR == false && row.SPAGECODE == page.SPAGECODE && row.PK_UPPER_ENTITY == page.PK_UPPER_ENTITY && row.PK != page.PK select row).Count();
            if (pages > 0)
            {
                // This throws before anything is added or changed, so a duplicate code leaves the
                // database untouched.
                throw new Exception("页面Code不能重复！");
            }

            //为空的时候，是新增
            if (model == null)
            {
                //首先，需要检查能否添加页面
                int s = (from row in db.KR_PAGE
                         where row.DR == false && row.PK_UPPER_ENTITY == page.PK_UPPER_ENTITY
                         select row).Count();
                // SingleOrDefault throws if an entity has more than one limit row; no row means
                // the default below applies.
                KR_UPPER_ENTITY_LIMIT kR_UPPER_ENTITY_LIMIT = db.KR_UPPER_ENTITY_LIMIT.Where(row => row.PK_UPPER_ENTITY == page.PK_UPPER_ENTITY).SingleOrDefault();
                // Default quota when the entity has no limit row.
                int pageCount = 10;
                if (kR_UPPER_ENTITY_LIMIT != null) { pageCount = kR_UPPER_ENTITY_LIMIT.PAGE_LIMIT; }
                // The new page would be number s + 1. Example: limit 10 with 9 pages gives 10 > 10
                // false, so the add is allowed. With 10 pages it gives 11 > 10, which throws with
                // "remaining 0".
                if (s + 1 > pageCount)
                {
                    throw new Exception(string.Format("添加失败！页面数超出个数限制，限制使用{0}个页面，剩余{1}个可用", pageCount, pageCount - s));
                }
                // On insert the incoming object itself becomes the tracked entity and is what the
                // method returns.
                model = page;
                db.KR_PAGE.Add(page);
            }
            else
            {
                // Only these fields are copied on update; the stored folder, upper entity, type
                // and input stamps keep their values.
                model.SPAGECODE = page.SPAGECODE;
                model.SPAGENAME = page.SPAGENAME;
                model.BISCONTAINNAV = page.BISCONTAINNAV;
                model.BISINDEX = page.BISINDEX;
                model.BISNAV = page.BISNAV;
                model.BISSHOWHEADER = page.BISSHOWHEADER;
                model.SMEMO = page.SMEMO;
                model.SLASTTIME = DateTime.Now;
                model.SLASTUSER = LoginUser.User.SLOGINNAME;
            }

            // One SaveChanges covers the whole insert or update; the returned count is not used.
            int ret = db.SaveChanges();
            return model;
        }
        /// <summary>
        /// Inserts or updates each page in the array and writes them all with one SaveChanges at
        /// the end. An exception on any page means nothing from this call is saved. Returns the
        /// number of rows written.
        /// </summary>
        public int BatchSave(KR_PAGE[] pages)
        {
            int ret = 0;
            foreach (var page in pages)
            {
                // The PK lookup has no DR filter, the same as Save.
                KR_PAGE model = (from row in db.KR_PAGE where row.PK == page.PK select row).SingleOrDefault();
                //为空的时候，是新增
                if (model == null)
                {
                    // New pages are checked against rows already in the database, with no PK
                    // exclusion, since the page is not stored yet.
                    var pagescode = (from row in db.KR_PAGE where row.DR == false && row.SPAGECODE == page.SPAGECODE && row.PK_UPPER_ENTITY == page.PK_UPPER_ENTITY select row).Count();
                    if (pagescode > 0)
                    {
                        throw new Exception("页面Code不能重复！");
                    }
                    //首先，需要检查能否添加页面
                    int s = (from row in db.KR_PAGE
                             where row.DR == false && row.PK_UPPER_ENTITY == page.PK_UPPER_ENTITY
                             select row).Count();
                    // The quota rule is the same as Save: the entity's PAGE_LIMIT, or 10 if no
                    // limit row exists; s + 1 must not exceed it.
                    KR_UPPER_ENTITY_LIMIT kR_UPPER_ENTITY_LIMIT = db.KR_UPPER_ENTITY_LIMIT.Where(row => row.PK_UPPER_ENTITY == page.PK_UPPER_ENTITY).SingleOrDefault();
                    int pageCount = 10;
                    if (kR_UPPER_ENTITY_LIMIT != null) { pageCount = kR_UPPER_ENTITY_LIMIT.PAGE_LIMIT; }
                    if (s + 1 > pageCount)
                    {
                        throw new Exception(string.Format("添加失败！页面数超出个数限制，限制使用{0}个页面，剩余{1}个可用", pageCount, pageCount - s));
                    }
                    model = page;
                    db.KR_PAGE.Add(page);
                }
                else
                {
                    // The duplicate query runs only when the code actually changes. Otherwise the
                    // page's own row would be counted and the save would fail.
                    if (model.SPAGECODE != page.SPAGECODE)
                    {
                        var samepages = (from row in db.KR_PAGE where row.DR == false && row.SPAGECODE == page.SPAGECODE && row.PK_UPPER_ENTITY == page.PK_UPPER_ENTITY select row).Count();
                        if (samepages > 0)
                        {
                            throw new Exception("页面Code不能重复！");
                        }
                    }
                    // Unlike Save, the batch update also moves the page to the incoming folder.
                    model.PK_FOLDER = page.PK_FOLDER;
                    model.SPAGECODE = page.SPAGECODE;
                    model.SPAGENAME = page.SPAGENAME;
                    model.BISCONTAINNAV = page.BISCONTAINNAV;
                    model.BISINDEX = page.BISINDEX;
                    model.BISNAV = page.BISNAV;
                    model.BISSHOWHEADER = page.BISSHOWHEADER;
                    model.SMEMO = page.SMEMO;
                    model.SLASTTIME = DateTime.Now;
                    model.SLASTUSER = LoginUser.User.SLOGINNAME;
                }
            }
            // Everything tracked across the loop is written here together.
            ret = db.SaveChanges();
            return ret;
        }

        /// <summary>
        /// 删除
        /// </summary>
        public int Delete(Guid[] PK)
        {
            // The loop only flags tracked entities; nothing is written until the single
            // SaveChanges after it.
            int ret = 0;
            foreach (Guid item in PK)
            {
                // Single throws if a PK does not exist, which aborts the whole batch before
                // anything is saved. An already-deleted page is still found, because DR is not
                // filtered.
                KR_PAGE page = db.KR_PAGE.Single(row => row.PK == item);
                page.DR = true;
                page.SLASTTIME = DateTime.Now;
                page.SLASTUSER = LoginUser.User.SLOGINNAME;
                //如有相关内容也要删除
                KR_PAGE_CONTENT content = (from row in db.KR_PAGE_CONTENT where row.PK == item select row).SingleOrDefault();
                if (content != null)
                {
                    content.DR = true;
                    content.SLASTTIME = DateTime.Now;
                    content.SLASTUSER = LoginUser.User.SLOGINNAME;
                }
                // Only events that are still live are flagged, so earlier deletes keep their
                // original SLASTTIME.
                List<KR_PAGE_EVENT> events = (from row in db.KR_PAGE_EVENT where row.PK_PAGE == item && row.DR == false select row).ToList();
                foreach (KR_PAGE_EVENT saasPageEvent in events)
                {
                    saasPageEvent.DR = true;
                    saasPageEvent.SLASTTIME = DateTime.Now;
                    saasPageEvent.SLASTUSER = LoginUser.User.SLOGINNAME;
                }

            }
            // Returns the number of rows changed, counting pages, contents and events together.
            ret = db.SaveChanges();
            return ret;
        }
        #region 页面内容操作
        /// <summary>
        /// 根据页面主键获取页面内容(如无，则创建一个新的)
        /// </summary>
        public KR_PAGE_CONTENT GetPageContentByPK(Guid pk)
        {

            // Returns the page's content row and creates it on first access. This is why content
            // lookups never return null for an existing page.
            KR_PAGE_CONTENT model = null;
            // Content rows are keyed by the page PK, so at most one match is expected; if several
            // exist, the first is used.
            var pagecontents = (from row in db.KR_PAGE_CONTENT where row.PK == pk select row).ToList();

            if (pagecontents.Count == 0)
            {
                //获取页面的上级项目的主键
                KR_PAGE page = (from row in db.KR_PAGE where row.PK == pk select row).Single();
                model = new KR_PAGE_CONTENT();
                model.PK = pk;
                // The content copies the page's upper entity, which GetDate filters on when
                // exporting.
                model.PK_UPPER_ENTITY = page.PK_UPPER_ENTITY;
                model.SINPUTTIME = DateTime.Now;
                model.SINPUTUSER = LoginUser.User.SLOGINNAME;
                db.KR_PAGE_CONTENT.Add(model);
                // This saves at once, so even a read creates the row in the database.
                db.SaveChanges();
            }
            else
            {
                model = pagecontents[0];
            }
            return model;
        }


        /// <summary>
        /// 根据页面Code获取页面内容(如无，则创建一个新的)
        /// </summary>
        public KR_PAGE_CONTENT GetPageContentByCode(Guid pk_upper_entity, string spagecode)
        {
            // The page is resolved by entity and code among non-deleted pages, then handed to
            // GetPageContentByPK; the same create-on-first-read behaviour applies.
            KR_PAGE page = (from row in db.KR_PAGE where row.DR == false && row.PK_UPPER_ENTITY == pk_upper_entity && row.SPAGECODE == spagecode select row).Single();
            return GetPageContentByPK(page.PK);
        }

        /// <summary>
        /// 根据主键获取用于渲染的相关信息
        /// </summary>
        /// <returns>
        /// "scontent"=>页面内容
        /// "width"=>页面的宽度
        /// "height"=>页面的高度
        /// </returns>
        public object GetPageContentByPKForPreview(Guid pk)
        {
            // Goes through GetPageContentByPK, so previewing a page with no content creates and
            // saves an empty content row.
            KR_PAGE_CONTENT model = GetPageContentByPK(pk);

            return new
            {
                scontent = model.SPAGECONTENT,
                width = model.NWIDTH,
                height = model.NHEIGHT,
                sbgtype = model.SBGTYPE,
                sbgcolor = model.SBGCOLOR,
                sbgimage = model.SBGIMAGE,
                sbgimagestyle = model.SBGIMAGESTYLE
            };
        }


        /// <summary>
        /// 保存页面内容
        /// </summary>
        public KR_PAGE_CONTENT SavePageContent(KR_PAGE_CONTENT model)
        {
            // Upserts the content row for model.PK and copies every editable field onto it,
            // whether the row is new or existing.
            KR_PAGE_CONTENT content = null;
            var pagecontents = (from row in db.KR_PAGE_CONTENT where row.PK == model.PK select row).ToList();
            if (pagecontents.Count == 0)
            {
                // Single throws when model.PK is not a page, so content cannot be saved without
                // its page.
                KR_PAGE page = (from row in db.KR_PAGE where row.PK == model.PK select row).Single();
                content = new KR_PAGE_CONTENT();
                content.PK = model.PK;
                content.PK_UPPER_ENTITY = page.PK_UPPER_ENTITY;
                content.SINPUTTIME = DateTime.Now;
                content.SINPUTUSER = LoginUser.User.SLOGINNAME;
                // This is only added here; the field copy below fills it, and the SaveChanges at
                // the end writes it.
                db.KR_PAGE_CONTENT.Add(content);
            }
            else
            {
                content = pagecontents[0];
            }
            // Both branches reach this shared copy, so a new row and an existing row end up with
            // the same field values.
            content.NHEIGHT = model.NHEIGHT;
            content.NWIDTH = model.NWIDTH;
            content.SBGCOLOR = model.SBGCOLOR;
            content.SBGIMAGE = model.SBGIMAGE;
            content.SBGIMAGESTYLE = model.SBGIMAGESTYLE;
            content.SBGTYPE = model.SBGTYPE;
            content.SFUNCTIONCODE = model.SFUNCTIONCODE;
            content.SCSSCODE = model.SCSSCODE;
            content.SLASTTIME = DateTime.Now;
            content.SLASTUSER = LoginUser.User.SLOGINNAME;
            content.SMEMO = model.SMEMO;
            content.SPAGECONTENT = model.SPAGECONTENT;
            content.SRENDERDONEEVENTCODE = model.SRENDERDONEEVENTCODE;
            // A single SaveChanges writes either the insert or the update; the returned content
            // carries the saved values.
            int ret = db.SaveChanges();
            return content;
        }
        #endregion
        #region 事件操作
        /// <summary>
        /// 移除相关事件
        /// </summary>
        public int RemoveEvent(Guid[] scellids)
        {
            // Events are matched by cell id across all pages, not by page. Contains becomes an IN
            // clause, and an empty array matches nothing.
            List<KR_PAGE_EVENT> events = (from row in db.KR_PAGE_EVENT where scellids.Contains(row.SCELLID) && row.DR == false select row).ToList();
            foreach (KR_PAGE_EVENT saasPageEvent in events)
            {
                saasPageEvent.DR = true;
                saasPageEvent.SLASTTIME = DateTime.Now;
                saasPageEvent.SLASTUSER = LoginUser.User.SLOGINNAME;
            }
            // The returned count is the number of events flagged as deleted.
            int ret = db.SaveChanges();
            return ret;
        }

        /// <summary>
        /// 获取页面的JS
        /// </summary>
        /// <param name="pk_upper_entity">如果不传则只返回当前页面的，传了则会返回输出该项目下的全局代码</param>
        public string GetPageJS(Guid? pk_page, Guid? pk_upper_entity = null)
        {
            // The template is read on every call. It is first looked for under template/ in the
            // current directory, then under imrcore/template/; if neither exists, ReadAllText
            // throws.
            string tempfile = Path.Combine(Directory.GetCurrentDirectory(), "template", "globaljs.js");
            if (!File.Exists(tempfile)){ tempfile = Path.Combine(Directory.GetCurrentDirectory(), "imrcore/template", "globaljs.js"); }
            string globaljs = File.ReadAllText(tempfile);
            // Each placeholder is a JavaScript comment, so any marker left unreplaced stays
            // harmless inside the script.
            string result = "";
            if (pk_page != null)
            {
                #region 输出渲染完成之后的代码和引用的函数
                // Single throws if the page has no content row. GetPageContentByPK or
                // SavePageContent must have run for this page first.
                KR_PAGE_CONTENT model = (from row in db.KR_PAGE_CONTENT where row.PK == pk_page select row).Single();
                string rendercode = model.SRENDERDONEEVENTCODE;
                string pagefunctioncode = model.SFUNCTIONCODE;
                // Placeholder names must match the template text exactly, including their
                // spelling, or the Replace has no effect.
                result = globaljs.Replace("//****RELACEMENTCODE****//", rendercode);
                result = result.Replace("//****REPLACEMENTFUNCTION****//", pagefunctioncode);
                //取最新的事件脚本
                List<KR_PAGE_EVENT> events = (from row in db.KR_PAGE_EVENT where row.DR == false && row.PK_PAGE == pk_page select row).ToList();
                //以下是替换过程,使用了硬编码
                //替换 ClickEvent
                //框架自身的函数不能被删除，否则会出错
                StringBuilder fc_clickevent = new StringBuilder();
                //选取点击事件的实体
                List<KR_PAGE_EVENT> clickevents = events.FindAll(row => row.STYPE == KR_PAGE_EVENT_STYPE.ClickEvent);
                // Each click event becomes a jQuery handler bound to the CSS class named by
                // SCELLID. For example, cell id abc yields "$('.abc').click(function (e) {", then
                // SCODE, then "})". The doubled braces in the format string produce a single
                // literal brace.
                foreach (KR_PAGE_EVENT item in clickevents)
                {
                    fc_clickevent.AppendLine(string.Format(@"  $('.{0}').click(function (e) {{", item.SCELLID));
                    fc_clickevent.AppendLine(item.SCODE);
                    fc_clickevent.AppendLine(@"  })");
                }

                //替换 LoadedEvent
                //这里的函数封装为
                // function loadedevents(elementmodel){
                //}
                StringBuilder fc_loadedevent = new StringBuilder();
                // Load events are not bound to elements. They become id checks that are pasted
                // inside a function in the template that receives elementmodel.
                List<KR_PAGE_EVENT> loadedevents = events.FindAll(row => row.STYPE == KR_PAGE_EVENT_STYPE.LoadEvent);
                foreach (KR_PAGE_EVENT item in loadedevents)
                {
                    //如果id相同才添加
                    fc_loadedevent.AppendLine(string.Format(@"    if (elementmodel.id === '{0}') {{", item.SCELLID));
                    // Stored SCODE is inserted as-is, with no escaping or validation, so it runs
                    // exactly as the user wrote it.
                    fc_loadedevent.AppendLine(item.SCODE);
                    fc_loadedevent.AppendLine(@"    }");
                }

                //替换 ValueChangedEvent
                //这个函数待封装：
                //if (m.id==='c4d53d82-17ec-4ad1-9ac2-692538d31f09'){ 
                //alert("hello"); 
                //}
                StringBuilder fc_valuechangedevent = new StringBuilder();
                // Value-changed events become "if (m.id === 'id') {…}" blocks, which rely on a
                // variable m defined at the placeholder's place in the template.
                List<KR_PAGE_EVENT> valuechangedevents = events.FindAll(row => row.STYPE == KR_PAGE_EVENT_STYPE.ValueChangedEvent);
                foreach (KR_PAGE_EVENT item in valuechangedevents)
                {
                    fc_valuechangedevent.AppendLine(string.Format(@"if (m.id === '{0}') {{", item.SCELLID));
                    fc_valuechangedevent.AppendLine(item.SCODE);
                    fc_valuechangedevent.AppendLine(@"}");
                }

                //替换 InputValueChangeEvent
                //这个函数待封装
                //$('.b0c9d197-461c-4f79-92b1-3e6fb232475b').change(function (e) {
                //var thisid = 'b0c9d197-461c-4f79-92b1-3e6fb232475b';
                //alert("hello");
                //})
                StringBuilder fc_inputvaluechangeevent = new StringBuilder();
                // Input changes bind jQuery change handlers by class and declare thisid first, so
                // the user code can use the cell id without hard-coding it.
                List<KR_PAGE_EVENT> inputvaluechangeevents = events.FindAll(row => row.STYPE == KR_PAGE_EVENT_STYPE.InputValueChangedEvent);
                foreach (KR_PAGE_EVENT item in inputvaluechangeevents)
                {
                    fc_inputvaluechangeevent.AppendLine(string.Format(@"  $('.{0}').change(function (e) {{", item.SCELLID));
                    fc_inputvaluechangeevent.AppendLine(string.Format(@"var thisid = '{0}';", item.SCELLID));
                    fc_inputvaluechangeevent.AppendLine(item.SCODE);
                    fc_inputvaluechangeevent.AppendLine(@"})");
                }
                // Each StringBuilder replaces its marker; with no events of a type, the marker
                // becomes an empty string.
                result = result.Replace("//****CLICKEVENT****//", fc_clickevent.ToString());
                result = result.Replace("//****LOADEDEVENT****//", fc_loadedevent.ToString());
                result = result.Replace("//****VALUECHANGEDEVENT****//", fc_valuechangedevent.ToString());
                result = result.Replace("//****INPUTVALUECHANGEEVENT****//", fc_inputvaluechangeevent.ToString());

                #endregion
            }
            else
            {
                // Without a page, every page-level marker is cleared, so only the template plus
                // the global library code remains.
                result = globaljs.Replace("//****RELACEMENTCODE****//", "");
                result = result.Replace("//****REPLACEMENTFUNCTION****//", "");
                result = result.Replace("//****CLICKEVENT****//", "");
                result = result.Replace("//****LOADEDEVENT****//", "");
                result = result.Replace("//****VALUECHANGEDEVENT****//", "");
                result = result.Replace("//****INPUTVALUECHANGEEVENT****//", "");
            }
            StringBuilder globalfunction = new StringBuilder();
            List<KR_PROG_CODE> globalfunctionlist;
            // With an entity, only its library programs (type UseLib) are included. Without one,
            // UseLib code from every entity is included.
            if (pk_upper_entity != null)
            {
                //如果有传项目主键，则表示渲染项目模式
                globalfunctionlist = (from jsprog in db.KR_PROG_CODE
                               where (from prog in db.KR_PROG where prog.PK_UPPER_ENTITY == pk_upper_entity.Value && prog.DR == false && prog.STYPE == KR_PROG_STYPE.UseLib select prog.PK).Contains(jsprog.PK) && jsprog.DR == false
                               select jsprog).ToList();
            }
            else
            {
                //如果没传项目主键，则表示编辑页面模式
                globalfunctionlist = (from jsprog in db.KR_PROG_CODE
                               where (from prog in db.KR_PROG where prog.DR == false && prog.STYPE == KR_PROG_STYPE.UseLib select prog.PK).Contains(jsprog.PK) && jsprog.DR == false
                               select jsprog).ToList();
            }
            // The code pieces are joined with no separator, so each stored SCODE must end cleanly
            // on its own.
            foreach (KR_PROG_CODE item in globalfunctionlist)
            {
                globalfunction.Append(item.SCODE);
            }
            // The global marker is replaced in both branches, after the page-level markers.
            result = result.Replace("//****REPLACEGLOBALFUNCTION****//", globalfunction.ToString());
            return result;
        }
        #endregion

        #region 导出导入操作
        /// <summary>
        /// 将当前页面数据导出并返回
        /// </summary>
        public string Export(Guid upperpk, List<Guid> PK)
        {
            // The SQLite file is named after the upper entity and placed in the current directory,
            // so exporting the same entity again overwrites the previous file.
            string path = "";
            //序列化数据
            ExportModel exportmodel = GetDate(upperpk,PK);
            // GetDate loads the rows before the file is built, so the database reads finish before
            // any SQLite work starts.
            path = Path.Combine(Directory.GetCurrentDirectory(), upperpk.ToString() + "ex.sqlite");
            //执行导出
            using (ExportDbContext exdb = new ExportDbContext(path))
            {
                //先判断数据库是否存在,如果存在，会删除并重新创建
                bool isdel = exdb.Database.EnsureDeleted();
                // EnsureDeleted removes any previous file, so each export starts from an empty
                // schema.
                bool iscreat = exdb.Database.EnsureCreated();
                //使用迁移创建表
                exdb.Database.Migrate();
            }
            // Reflection copies the data: each DbSet property on ExportDbContext whose name
            // contains "KR_" is paired with the ExportModel property of the same name.
            Type exType = typeof(ExportDbContext);
            // This lists all public properties, including Database and other non-table ones; the
            // filters below skip those.
            PropertyInfo[] ps = exType.GetProperties();
            using (ExportDbContext sqlitedbcontext = new ExportDbContext(path))
            {                
                try
                {
                    int count;
                    //深拷贝数据
                    foreach (PropertyInfo item in ps)
                    {
                        //判断数据库有无这个属性的名字的表
                        if (item.Name.IndexOf("KR_") < 0) { continue; }
                        //找到表对象
                        PropertyInfo getprop = typeof(ExportModel).GetProperty(item.Name);
                        // Context tables with no matching ExportModel list are left empty in the
                        // file.
                        if (getprop == null) { continue; }
                        //转换list
                        System.Collections.IList getenumerable = getprop.GetValue(exportmodel) as System.Collections.IList;
                        // The list is fed item by item into the DbSet's Add method, so the rows
                        // are inserted with their original PKs and field values.
                        if (getenumerable != null)
                        {                            
                            //获取sqlitedbcontext.P1的Add方法
                            MethodInfo miadd = item.PropertyType.GetMethod("Add");
                            //遍历数据，添加进入sqlite数据库
                            foreach (object getitem in getenumerable)
                            {
                                //执行添加方法
                                miadd.Invoke(item.GetValue(sqlitedbcontext), new object[] { getitem });
                            }
                        }
                    }
                    // One SaveChanges writes every table; the count is kept only locally.
                    count = sqlitedbcontext.SaveChanges();
                }
                catch (Exception ex)
                {
                    // The error is logged to the console and rethrown, so the caller still sees
                    // the failure and no path is returned.
                    Console.WriteLine(ex);
                    throw;
                }
            }
            // The full file path is returned so the caller can send or read the file.
            return path;
        }

        /// <summary>
        /// 导入操作
        /// </summary>
        /// <param name="file">文件</param>
        /// <param name="upperpk">导入的项目主键</param>
        /// <param name="folderpk">导入的文件夹主键</param>
        public int Inport(Guid upperpk, Guid folderpk, Stream file)
        {
            //先检查临时文件夹是否存在
            string folder = Path.Combine(Directory.GetCurrentDirectory(), @"temporaryfolder");
            //不存在则创建
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            //获取文件路径
            string tempfilename = Path.Combine(folder, System.Guid.NewGuid().ToString()+ "in.sqlite");
            //IFormFile 转 Stream,写入文件
            using(FileStream fs=new FileStream(tempfilename, FileMode.Create, FileAccess.Write))
            {
                // The upload is written to a uniquely named file under temporaryfolder, because
                // ExportDbContext opens a file path, not a stream.
                file.CopyTo(fs);
            }
            //开始导入
            using (ExportDbContext pagesdb = new ExportDbContext(tempfilename))
            {
                //遍历内容块表
                foreach (KR_PAGE page in pagesdb.KR_PAGE)
                {
                    //生成新的GUID
                    Guid newpk = Guid.NewGuid();
                    //给允许为空的字段赋值
                    DateTime date = DateTime.Now;
                    //从sqlite文件中取得关联的数据
                    List<KR_PAGE_CONTENT> page_contents = pagesdb.KR_PAGE_CONTENT.Where(row => row.PK == page.PK).ToList();
                    // Content and events are fetched with the page's old PK. This must happen
                    // before page.PK is overwritten below, or the related rows would not be found.
                    List<KR_PAGE_EVENT> page_events = pagesdb.KR_PAGE_EVENT.Where(row => row.PK_PAGE == page.PK).ToList();

                    //对数据进行修改
                    page.PK = newpk;
                    // Pages are moved into the target entity and folder, whatever entity and
                    // folder they came from.
                    page.PK_UPPER_ENTITY = upperpk;
                    page.PK_FOLDER = folderpk;
                    page.SLASTTIME = date;
                    page.SINPUTTIME = date;
                    page.SINPUTUSER = LoginUser.User.SLOGINNAME;
                    page.SLASTUSER = LoginUser.User.SLOGINNAME;
                    // The page row is added to db with a new PK, so importing the same file twice
                    // creates separate copies. Page codes are not checked for duplicates here.
                    db.KR_PAGE.Add(page);
                    foreach (KR_PAGE_CONTENT content in page_contents)
                    {
                        // The content takes the new page PK, keeping the rule that a content row
                        // shares its page's key.
                        content.PK = newpk;
                        content.PK_UPPER_ENTITY = upperpk;                        
                        content.SLASTTIME = date;
                        content.SINPUTTIME = date;
                        content.SINPUTUSER = LoginUser.User.SLOGINNAME;
                        content.SLASTUSER = LoginUser.User.SLOGINNAME;
                        db.KR_PAGE_CONTENT.Add(content);
                    }
                    foreach (KR_PAGE_EVENT pageEvent in page_events)
                    {
                        // Each event gets its own new PK and points at the new page, so it can't
                        // clash with the events it was copied from.
                        pageEvent.PK = Guid.NewGuid();
                        pageEvent.PK_UPPER_ENTITY = upperpk;
                        pageEvent.PK_PAGE = newpk;
                        pageEvent.SLASTTIME = date;
                        pageEvent.SINPUTTIME = date;
                        pageEvent.SINPUTUSER = LoginUser.User.SLOGINNAME;
                        pageEvent.SLASTUSER = LoginUser.User.SLOGINNAME;
                        db.KR_PAGE_EVENT.Add(pageEvent);
                    }
                }
            }

            //如果没有错误，则删除导入的文件
            File.Delete(tempfilename);
            // Nothing reaches the main database until this SaveChanges, which runs after the temp
            // file is deleted. It returns the total of pages, contents and events inserted.
            int ret = db.SaveChanges();
            return ret;
        }

        /// <summary>
        /// 获取实体
        /// </summary>
        public ExportModel GetDate(Guid upperpk, List<Guid> listguid)
        {
            // Pages must be both in the PK list and in upperpk, so PKs from other entities are
            // dropped. DR is not checked, so soft-deleted pages are exported too.
            List<KR_PAGE> page = db.KR_PAGE.Where(row => row.PK_UPPER_ENTITY == upperpk && listguid.Contains(row.PK)).ToList();
            // Content rows share the page PK, so the same list selects them.
            List<KR_PAGE_CONTENT> contents = db.KR_PAGE_CONTENT.Where(row => listguid.Contains(row.PK) && row.PK_UPPER_ENTITY == upperpk).ToList();
            List<KR_PAGE_EVENT> events = new List<KR_PAGE_EVENT>();
            // Events are fetched with one query per exported page, and deleted events are included
            // as well.
            foreach (KR_PAGE item in page)
            {
                //只要包含相同的PK_PG（页面的主键）就取出
                events.AddRange(db.KR_PAGE_EVENT.Where(row => row.PK_PAGE == item.PK));
            }
            // The property names match the ExportDbContext DbSets, which is how Export pairs them
            // by reflection.
            ExportModel modle = new ExportModel() { KR_PAGE = page, KR_PAGE_CONTENT = contents, KR_PAGE_EVENT = events };
            return modle;
        }
        #endregion

        #region 项目页面导出为页面模板及从页面模板导入到项目页面
        /// <summary>
        /// 将项目页面导出为页面模板
        /// </summary>
        public int ExportToPageTemplate(List<Guid> pagePKs)
        {
            // Each page is copied into a company page template, along with its content and events.
            // All changes are written once at the end, so an exception on any page discards the
            // whole batch.
            foreach (Guid pagePK in pagePKs)
            {
                // The lookup has no DR filter, so deleted pages can still be exported to
                // templates.
                KR_PAGE page = (from row in db.KR_PAGE where row.PK == pagePK select row).SingleOrDefault();
                if (page == null)
                {
                    throw new Exception("没有找到这个页面，无法导出到页面模板");
                }

                //期望操作.如果有相关联的操作，直接修改(查找：相关联查找方法：_PAGEPK)
                KR_PAGE_TEMPLATE pageTemplate = (from row in db.KR_PAGE_TEMPLATE where row.PK_PAGE == pagePK select row).SingleOrDefault();
                //如果没有的话就新增页面
                if (pageTemplate == null)
                {
                    // Template codes must be unique within the user's company among non-deleted
                    // templates.
                    int samepageCode = (from row in db.KR_PAGE_TEMPLATE where row.DR == false&&row.SPAGECODE ==page.SPAGECODE&&row.PK_COMPANY==LoginUser.User.PK_COMPANY select row).Count();
                    if (samepageCode > 0)
                    {
                        throw new Exception("页面Code不能重复！");
                    }

                    pageTemplate = new KR_PAGE_TEMPLATE();
                    pageTemplate.PK_COMPANY = LoginUser.User.PK_COMPANY;
                    pageTemplate.PK_PAGE = pagePK;
                    pageTemplate.SPAGECODE = page.SPAGECODE;
                    pageTemplate.SPAGENAME = page.SPAGENAME;
                    pageTemplate.SPAGETYPE = page.SPAGETYPE;
                    // The preview image is reset to empty, and the template starts visible but not
                    // shared.
                    pageTemplate.SPAGEIMAGE = "";
                    pageTemplate.BISVISIBLE = true;
                    pageTemplate.BISPUBLIC = false;
                    pageTemplate.BISINDEX = page.BISINDEX;
                    pageTemplate.BISNAV = page.BISNAV;
                    pageTemplate.BISCONTAINNAV = page.BISCONTAINNAV;
                    pageTemplate.BISSHOWHEADER = page.BISSHOWHEADER;
                    pageTemplate.SMEMO = page.SMEMO;
                    pageTemplate.SLASTTIME = DateTime.Now;
                    pageTemplate.SINPUTTIME = DateTime.Now;
                    pageTemplate.SINPUTUSER = LoginUser.User.SLOGINNAME;
                    pageTemplate.SLASTUSER = LoginUser.User.SLOGINNAME;
                    db.KR_PAGE_TEMPLATE.Add(pageTemplate);
                }
                else
                {
                    //如果是共享模板的话就不更新
                    if (pageTemplate.BISPUBLIC) { throw new Exception("共享模板不支持更新，请先取消分享"); }
                    //将相应的模板修改
                    pageTemplate.PK_COMPANY = LoginUser.User.PK_COMPANY;
                    pageTemplate.PK_PAGE = pagePK;
                    // The uniqueness check runs only when the code changes, so the template's own
                    // row doesn't cause a false duplicate.
                    if (pageTemplate.SPAGECODE != page.SPAGECODE)
                    {
                        var pagescode = (from row in db.KR_PAGE_TEMPLATE where row.DR == false && row.SPAGECODE == page.SPAGECODE && row.PK_COMPANY == LoginUser.User.PK_COMPANY select row).Count();
                        if (pagescode > 0)
                        {
                            throw new Exception("页面Code不能重复！");
                        }
                    }
                    pageTemplate.SPAGECODE = page.SPAGECODE;
                    pageTemplate.SPAGENAME = page.SPAGENAME;
                    pageTemplate.SPAGETYPE = page.SPAGETYPE;
                    pageTemplate.SPAGEIMAGE = "";
                    pageTemplate.BISVISIBLE = true;
                    pageTemplate.BISPUBLIC = false;
                    pageTemplate.BISINDEX = page.BISINDEX;
                    pageTemplate.BISNAV = page.BISNAV;
                    pageTemplate.BISCONTAINNAV = page.BISCONTAINNAV;
                    pageTemplate.BISSHOWHEADER = page.BISSHOWHEADER;
                    pageTemplate.SMEMO = page.SMEMO;
                    pageTemplate.SLASTTIME = DateTime.Now;
                    pageTemplate.SLASTUSER = LoginUser.User.SLOGINNAME;
                    // This revives a template that was soft-deleted.
                    pageTemplate.DR = false;
                }

                #region 页面内容操作
                // A page with no content row cannot be exported. Content is created when first
                // read or saved.
                KR_PAGE_CONTENT pageContent = (from row in db.KR_PAGE_CONTENT where row.PK == pagePK select row).SingleOrDefault();
                if (pageContent == null)
                {
                    throw new Exception("页面没有内容,不能导出为页面模板");
                }
                //将页面内容复制到模板内容，没有的话就新建一个
                KR_PAGE_TEMPLATE_CONTENT templateContent = (from row in db.KR_PAGE_TEMPLATE_CONTENT where row.PK == pageTemplate.PK select row).SingleOrDefault();
                if (templateContent == null)
                {
                    templateContent = new KR_PAGE_TEMPLATE_CONTENT();
                    templateContent.PK = pageTemplate.PK;
                    templateContent.PK_COMPANY = LoginUser.User.PK_COMPANY;
                    templateContent.SPAGECONTENT = pageContent.SPAGECONTENT;
                    templateContent.SRENDERDONEEVENTCODE = pageContent.SRENDERDONEEVENTCODE;
                    templateContent.SFUNCTIONCODE = pageContent.SFUNCTIONCODE;
                    templateContent.NHEIGHT = pageContent.NHEIGHT;
                    templateContent.NWIDTH = pageContent.NWIDTH;
                    templateContent.SMEMO = pageContent.SMEMO;
                    templateContent.SCSSCODE = pageContent.SCSSCODE;
                    templateContent.SBGTYPE = pageContent.SBGTYPE;
                    templateContent.SBGCOLOR = pageContent.SBGCOLOR;
                    templateContent.SBGIMAGE = pageContent.SBGIMAGE;
                    templateContent.SBGIMAGESTYLE = pageContent.SBGIMAGESTYLE;
                    templateContent.SLASTTIME = DateTime.Now;
                    templateContent.SINPUTTIME = DateTime.Now;
                    templateContent.SINPUTUSER = LoginUser.User.SLOGINNAME;
                    templateContent.SLASTUSER = LoginUser.User.SLOGINNAME;
                    db.KR_PAGE_TEMPLATE_CONTENT.Add(templateContent);
                }
                else
                {
                    templateContent.SPAGECONTENT = pageContent.SPAGECONTENT;
                    templateContent.SRENDERDONEEVENTCODE = pageContent.SRENDERDONEEVENTCODE;
                    templateContent.SFUNCTIONCODE = pageContent.SFUNCTIONCODE;
                    templateContent.NHEIGHT = pageContent.NHEIGHT;
                    templateContent.NWIDTH = pageContent.NWIDTH;
                    templateContent.SMEMO = pageContent.SMEMO;
                    templateContent.SCSSCODE = pageContent.SCSSCODE;
                    templateContent.SBGTYPE = pageContent.SBGTYPE;
                    templateContent.SBGCOLOR = pageContent.SBGCOLOR;
                    templateContent.SBGIMAGE = pageContent.SBGIMAGE;
                    templateContent.SBGIMAGESTYLE = pageContent.SBGIMAGESTYLE;
                    templateContent.SLASTTIME = DateTime.Now;
                    templateContent.SLASTUSER = LoginUser.User.SLOGINNAME;
                    templateContent.DR = false;
                }
                #endregion

                #region 页面事件操作
                // Only live page events are copied to the template.
                List<KR_PAGE_EVENT> pageEvents = (from row in db.KR_PAGE_EVENT where row.PK_PAGE == pagePK && row.DR == false select row).ToList();
                //先将以前的模板元件事件取消
                List<KR_PAGE_TEMPLATE_EVENT> pageTemplateEvents = (from row in db.KR_PAGE_TEMPLATE_EVENT where row.PK_PAGE_TEMPLATE == pageTemplate.PK select row).ToList();
                #region Test
                // The template's old events are flagged rather than deleted, and fresh copies are
                // added below. After save, the live events are exactly the page's current ones.
                if (pageTemplateEvents.Count() > 0)
                {
                    foreach (KR_PAGE_TEMPLATE_EVENT item in pageTemplateEvents)
                    {
                        //将记录标记为删除
                        item.DR = true;
                    }
                }
                #endregion
                //如果有页面事件的话就进行操作，没有的话就跳过
                if (pageEvents.Count() > 0)
                {
                    foreach (KR_PAGE_EVENT item in pageEvents)
                    {
                        // New event rows get template-side keys; SCELLID and SCODE are copied so
                        // the cell binding still works.
                        KR_PAGE_TEMPLATE_EVENT evnt = new KR_PAGE_TEMPLATE_EVENT();
                        evnt.PK_PAGE_TEMPLATE = pageTemplate.PK;
                        evnt.STYPE = item.STYPE;
                        evnt.SCELLID = item.SCELLID;
                        evnt.SCODE = item.SCODE;
                        evnt.SLASTTIME = DateTime.Now;
                        evnt.SINPUTTIME = DateTime.Now;
                        evnt.SINPUTUSER = LoginUser.User.SLOGINNAME;
                        evnt.SLASTUSER = LoginUser.User.SLOGINNAME;
                        db.KR_PAGE_TEMPLATE_EVENT.Add(evnt);
                    }
                }
                #endregion

            }
            // Returns the number of rows written across all pages, templates, contents and events.
            int ret = db.SaveChanges();
            return ret;
        }

        /// <summary>
        /// 将页面模板导入到项目页面
        /// </summary>
        public int ImportFromPageTemplate(Guid upperEntityPK, Guid folderPK, List<Guid> pageTemplatePKs)
        {
            // Each template becomes a new page in the target entity and folder, with content and
            // events copied from it.
            foreach (Guid pageTemplatePK in pageTemplatePKs)
            {
                //找到模板进行具体操作
                KR_PAGE_TEMPLATE pageTemplate = (from row in db.KR_PAGE_TEMPLATE where row.PK == pageTemplatePK select row).SingleOrDefault();
                if (pageTemplate == null)
                {
                    throw new Exception("没有找到这个页面模板，无法导入到项目页面");
                }
                // The template's code must not already be used by a non-deleted page in the target
                // entity.
                var pages = (from row in db.KR_PAGE where row.DR == false && row.SPAGECODE == pageTemplate.SPAGECODE && row.PK_UPPER_ENTITY == upperEntityPK select row).Count();
                if (pages > 0)
                {
                    throw new Exception("页面Code不能重复！");
                }

                KR_PAGE page = new KR_PAGE();
                page.PK_UPPER_ENTITY = upperEntityPK;
                page.PK_FOLDER = folderPK;
                page.SPAGECODE = pageTemplate.SPAGECODE;
                page.SPAGENAME = pageTemplate.SPAGENAME;
                page.SPAGETYPE = pageTemplate.SPAGETYPE;
                page.BISINDEX = pageTemplate.BISINDEX;
                page.BISNAV = pageTemplate.BISNAV;
                page.BISCONTAINNAV = pageTemplate.BISCONTAINNAV;
                page.SMEMO = pageTemplate.SMEMO;
                page.SINPUTTIME = DateTime.Now;
                page.SINPUTUSER = LoginUser.User.SUSERNAME;
                // No quota check runs here; the page is added directly to the target entity.
                db.KR_PAGE.Add(page);

                // Template content is looked up by the template PK, matching how
                // ExportToPageTemplate keys it.
                KR_PAGE_TEMPLATE_CONTENT pageTemplateContent = (from row in db.KR_PAGE_TEMPLATE_CONTENT where row.PK == pageTemplatePK select row).SingleOrDefault();

                KR_PAGE_CONTENT pageContent = new KR_PAGE_CONTENT();
                // The content takes the new page's PK, following the shared-key rule for page
                // content.
                pageContent.PK = page.PK;
                pageContent.PK_UPPER_ENTITY = upperEntityPK;
                pageContent.SPAGECONTENT = pageTemplateContent.SPAGECONTENT;
                pageContent.SRENDERDONEEVENTCODE = pageTemplateContent.SRENDERDONEEVENTCODE;
                pageContent.SFUNCTIONCODE = pageTemplateContent.SFUNCTIONCODE;
                pageContent.NHEIGHT = pageTemplateContent.NHEIGHT;
                pageContent.NWIDTH = pageTemplateContent.NWIDTH;
                pageContent.SMEMO = pageTemplateContent.SMEMO;
                pageContent.SCSSCODE = pageTemplateContent.SCSSCODE;
                pageContent.SBGTYPE = pageTemplateContent.SBGTYPE;
                pageContent.SBGCOLOR = pageTemplateContent.SBGCOLOR;
                pageContent.SBGIMAGE = pageTemplateContent.SBGIMAGE;
                pageContent.SBGIMAGESTYLE = pageTemplateContent.SBGIMAGESTYLE;
                pageContent.SLASTTIME = DateTime.Now;
                pageContent.SINPUTTIME = DateTime.Now;
                pageContent.SINPUTUSER = LoginUser.User.SLOGINNAME;
                pageContent.SLASTUSER = LoginUser.User.SLOGINNAME;
                db.KR_PAGE_CONTENT.Add(pageContent);

                // Only live template events are copied, so events replaced by a later export are
                // left out.
                List<KR_PAGE_TEMPLATE_EVENT> pageTemplateEvents = (from row in db.KR_PAGE_TEMPLATE_EVENT where row.PK_PAGE_TEMPLATE == pageTemplatePK && row.DR == false select row).ToList();
                foreach (KR_PAGE_TEMPLATE_EVENT item in pageTemplateEvents)
                {
                    KR_PAGE_EVENT evnt = new KR_PAGE_EVENT();
                    // Each copied event points at the new page and target entity, so GetPageJS and
                    // Delete find it by PK_PAGE.
                    evnt.PK_PAGE = page.PK;
                    evnt.PK_UPPER_ENTITY = upperEntityPK;
                    evnt.STYPE = item.STYPE;
                    evnt.SCELLID = item.SCELLID;
                    evnt.SCODE = item.SCODE;
                    evnt.SLASTTIME = DateTime.Now;
                    evnt.SINPUTTIME = DateTime.Now;
                    evnt.SINPUTUSER = LoginUser.User.SLOGINNAME;
                    evnt.SLASTUSER = LoginUser.User.SLOGINNAME;
                    db.KR_PAGE_EVENT.Add(evnt);
                }
            }
            // All pages, contents and events from every template are inserted with this one
            // SaveChanges.
            int ret = db.SaveChanges();
            return ret;
        }

        #endregion
    }
}
