/*
 * Manages page templates, their one-to-one content rows, their cell events and widgets through the
 * shared data context db, stamping audit times and users on the rows it changes. Templates are not
 * physically removed: DR marks them deleted, and every listing query filters it out. Two flags
 * govern where a template shows up. BISSHARE, set by GoPublic, puts it in
 * GetPublicPageApplication's list. BISPUBLIC, set by GoOnline, moves it to GetPublicPageTemplate's
 * list and makes Save, BatchSave and Delete refuse it until it is cleared. Templates also arrive
 * or spread through ImportByPage from an uploaded file, ExportToCompanyPageTemplate into a user's
 * company, and CreatePageContentByPageTempalte onto a live page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixvino.IMR.Model;

namespace Ixvino.IMR.WebApi
{
    /// <summary>
    /// 页面模板的api方法
    /// </summary>
    public class PageTemplate : BaseApi
    {
        /// <summary>
        /// 方法1：分页查询公共页面模板
        /// </summary>
        /// <returns></returns>
        public object GetPublicPageTemplate(int PAGETEMPLATECATEGORY = 0, int PAGEINDEX = 0, int PAGESIZE = 12)
        {
            var tempList = db.KR_PAGE_TEMPLATE.Where(row => row.DR == false).ToList();

            IQueryable<KR_PAGE_TEMPLATE> tempQuery = null;



            // A PAGETEMPLATECATEGORY of 0 means every category, and any other value must equal
            // SPAGECATEGORY. Both branches list only live, public, visible templates, newest
            // SINPUTTIME first.
            if (PAGETEMPLATECATEGORY == 0) //模板类型为全部的情况
            {
                tempQuery = (from row in db.KR_PAGE_TEMPLATE
                             where row.DR == false && row.BISPUBLIC == true && row.BISVISIBLE == true
                             orderby row.SINPUTTIME descending
                             select row);
            }
            else
            {
                tempQuery = (from row in db.KR_PAGE_TEMPLATE
                             where row.DR == false && row.BISPUBLIC == true && row.BISVISIBLE == true && row.SPAGECATEGORY == PAGETEMPLATECATEGORY
                             orderby row.SINPUTTIME descending
                             select row);
            }

            // The count covers the whole filtered set before paging, so the caller can work out
            // the number of pages from totalCount and PAGESIZE.
            int totalCount = tempQuery.Count();

            List<KR_PAGE_TEMPLATE> templist = new List<KR_PAGE_TEMPLATE>();
            // PAGEINDEX is zero-based. With 25 matching rows and PAGESIZE 12, index 2 gives 24 <
            // 25, so 24 rows are skipped and the single remaining row is returned. Index 3 gives
            // 36, which is not below 25, so the empty list is returned without a second query.
            if (totalCount > PAGEINDEX * PAGESIZE)
            {
                templist = tempQuery.Skip(PAGEINDEX * PAGESIZE).Take(PAGESIZE).ToList();
            }

            // The anonymous object carries the page of rows as root, the unpaged total and the
            // page size that was used.
            return new
            {
                root = templist,
                totalCount = totalCount,
                PAGESIZE = PAGESIZE
            };
        }

        /// <summary>
        /// 方法2：按照公司来分页查询企业页面模板
        /// </summary>
        /// <param name="pk_company"></param>
        /// <param name="pageIndex"></param>
        /// <returns></returns>
        public object GetListByPage(Guid pk_company, int pageIndex,int pageSize=12)
        {
            var list = new List<KR_PAGE_TEMPLATE>();
            var totalCount = 0;
            // Lists every live template of one company, public or not, newest first. Paging
            // follows the same zero-based rule as GetPublicPageTemplate.
            var tempQuery = (from row in db.KR_PAGE_TEMPLATE
                             where row.DR == false && pk_company == row.PK_COMPANY
                             orderby row.SINPUTTIME descending
                             select row);

            totalCount = tempQuery.Count();
            if (totalCount > pageIndex * pageSize)
            {
                list = tempQuery.Skip(pageIndex * pageSize).Take(pageSize).ToList();
            }
            return new
            {
                root = list,
                totalCount = totalCount,
                PAGESIZE = pageSize
            };
        }

        /// <summary>
        /// 方法3：按照主键查询页面模板对象
        /// </summary>
        /// <param name="pk"></param>
        /// <returns></returns>
        public KR_PAGE_TEMPLATE GetByPK(Guid pk)
        {
            // Single throws when no live template has this PK, so a deleted or unknown key
            // surfaces as an exception rather than null.
            var row = db.KR_PAGE_TEMPLATE.Single(row => row.PK == pk && row.DR == false);
            return row;
        }

        /// <summary>
        /// 方法4：按照主键查询KR_PAGE_TEMPLATE_CONTENT
        /// 一个KR_PAGE_TEMPLATE对应一个KR_PAGE_TEMPLATE_CONTENT对象
        /// </summary>
        /// <param name="pk"></param>
        /// <returns></returns>
        ///
        public KR_PAGE_TEMPLATE_CONTENT GetPageTemplateContentByPK(Guid pk)
        {
            KR_PAGE_TEMPLATE_CONTENT row = null;

            // A content row shares its PK with its template, which is what keeps the relationship
            // one-to-one.
            List<KR_PAGE_TEMPLATE_CONTENT> list = db.KR_PAGE_TEMPLATE_CONTENT.Where(row => row.PK == pk).ToList();
            // When no content exists yet, an empty one is created and saved at once, so later
            // reads and SavePageContent find it. The template lookup matches on PK alone, throws
            // if there is none, and supplies the new row's company.
            if (list.Count == 0)
            {
                KR_PAGE_TEMPLATE pageTemplate = db.KR_PAGE_TEMPLATE.Single(row => row.PK == pk);
                row = new KR_PAGE_TEMPLATE_CONTENT();
                row.PK = pk;
                row.PK_COMPANY = pageTemplate.PK_COMPANY;
                row.SINPUTTIME = DateTime.Now;
                row.SINPUTUSER = "";
                db.KR_PAGE_TEMPLATE_CONTENT.Add(row);
                db.SaveChanges();
            }
            else
            {
                // Only the first match is used, and this lookup does not filter on DR.
                row = list[0];
            }


            return row;
        }

        /// <summary>
        /// 方法4.1：按照code查询KR_PROG_CODE
        /// </summary>
        /// <param name="pk"></param>
        /// <returns></returns>
        ///
        public KR_PROG_CODE GetCodeByPK(Guid pk)
        {
            // SingleOrDefault yields null when nothing matches and throws when more than one live
            // row has the PK.
            KR_PROG_CODE row = (from p in db.KR_PROG_CODE
                                where p.PK == pk && p.DR == false
                                select p).SingleOrDefault();
            // The fallback object is never added to db, so nothing is stored here. The caller gets
            // a blank code with only its input time and user filled in.
            if (row == null)
            {
                row = new KR_PROG_CODE();
                row.SINPUTTIME = DateTime.Now;
                row.SINPUTUSER = "";

            }

            return row;
        }
        /// <summary>
        /// 方法5：按照公司主键分页查询部件
        /// 不传pk_company，代表边界平台，查询所有的
        /// </summary>
        /// <param name="pk_company"></param>
        /// <param name="pageIndex"></param>
        /// <returns></returns>
        public object GetWidgetListByPage(int pageIndex, WIDGETTYPE widgetType, int pageSize = 10, Guid? pk_company = null, bool? isAvailable = null)
        {

            List<KR_WIDGET> list = new List<KR_WIDGET>();

            IQueryable<KR_WIDGET> query = null;
            // Four query shapes cover the two optional filters. A null pk_company lists widgets of
            // every company, and a null isAvailable ignores ISAVAIABLE. Widgets are ordered by
            // SINPUTTIME oldest first, unlike templates.
            if (pk_company != null)
            {
                if (isAvailable == null)
                {
                    query = (from row in db.KR_WIDGET
                             where row.DR == false && row.PK_COMPANY == pk_company && row.TYPE == widgetType
                             orderby row.SINPUTTIME
                             select row);
                }
                else
                {
                    query = (from row in db.KR_WIDGET
                             where row.DR == false && row.PK_COMPANY == pk_company && row.TYPE == widgetType && row.ISAVAIABLE == isAvailable
                             orderby row.SINPUTTIME
                             select row);
                }
            }
            else
            {
                if (isAvailable == null)
                {
                    query = (from row in db.KR_WIDGET
                             where row.DR == false && row.TYPE == widgetType
                             orderby row.SINPUTTIME
                             select row);
                }
                else
                {
                    query = (from row in db.KR_WIDGET
                             where row.DR == false && row.TYPE == widgetType && row.ISAVAIABLE == isAvailable
                             orderby row.SINPUTTIME
                             select row);
                }
            }



            // Uses the same zero-based paging as the template lists. For example, 10 widgets with
            // pageSize 10 and pageIndex 1 give 10 > 10 false, so an empty root comes back with
            // totalCount 10.
            int totalCount = query.Count();
            if (totalCount > pageIndex * pageSize)
            {
                list = query.Skip(pageIndex * pageSize).Take(pageSize).ToList();
            }
            return new
            {
                root = list,
                totalCount = totalCount,
                PAGESIZE = pageSize
            };
        }

        /// <summary>
        /// 按照主键查询部件
        /// </summary>
        /// <param name="PK"></param>
        /// <returns></returns>
        public KR_WIDGET GetWidgetByPK(Guid pk)
        {
            // Throws when no live widget has this PK.
            KR_WIDGET row = db.KR_WIDGET.Single(row => row.PK == pk && row.DR == false);
            return row;
        }

        /// <summary>
        /// 根据过滤条件查询部件
        /// </summary>
        /// <param name="PK"></param>
        /// <returns></returns>
        public List<KR_WIDGET> GetWidgetByPKAndCode(Guid PK, string code)
        {
            List<KR_WIDGET> rows = new List<KR_WIDGET>();

            // The widget named by PK only supplies the company, and Single throws if it is missing
            // or deleted.
            KR_WIDGET widget = db.KR_WIDGET.Single(row => row.PK == PK && row.DR == false);

            // Returns every live widget of that company with the given code, which includes the
            // widget itself when its own CODE matches.
            rows = db.KR_WIDGET.Where(row => row.PK_COMPANY == widget.PK_COMPANY && row.CODE == code && row.DR == false).ToList();

            return rows;
        }

        /// <summary>
        /// 根据过滤条件查询部件
        /// </summary>
        /// <param name="PK"></param>
        /// <returns></returns>
        public List<KR_WIDGET> GetWidgetByCode(string code, Guid? PK = null)
        {
            // Without PK the code is matched across all companies, so one code can return widgets
            // of several companies.
            if (PK == null) // 平台一级界面使用，平台下所有code查询不受公司影响
            {
                List<KR_WIDGET> rows = db.KR_WIDGET.Where(row => row.CODE == code && row.DR == false).ToList();
                return rows;
            }
            else   // 公司页面使用，不同公司code能够相同
            { 
                List<KR_WIDGET> rows = new List<KR_WIDGET>();

                // With PK the search narrows to that widget's company, exactly as in
                // GetWidgetByPKAndCode.
                KR_WIDGET widget = db.KR_WIDGET.Single(row => row.PK == PK && row.DR == false);

                rows = db.KR_WIDGET.Where(row => row.PK_COMPANY == widget.PK_COMPANY && row.CODE == code && row.DR == false).ToList();

                return rows;
            }
        }


        /// <summary>
        /// 方法6：按照Pagecode查询公共页面模板
        /// </summary>
        /// <returns></returns>
        public KR_PAGE_TEMPLATE GetPublicPageTemplteByCode(string spagecode)
        {
            // Throws unless exactly one live public template has this code, so two public
            // templates sharing a code make this call fail.
            KR_PAGE_TEMPLATE row = db.KR_PAGE_TEMPLATE.Single(row => row.SPAGECODE == spagecode && row.BISPUBLIC == true && row.DR == false);
            return row;
        }

        /// <summary>
        /// 方法7:保存页面属性方法
        /// </summary>
        /// <param name="page"></param>
        /// <returns></returns>
        public KR_PAGE_TEMPLATE Save(KR_PAGE_TEMPLATE page)
        {
            // Codes must be unique among the live templates of the logged-in user's company.
            // Excluding the template's own PK lets an existing template be saved again with its
            // current code.
            int recNum = db.KR_PAGE_TEMPLATE.Where(row => row.DR == false && row.SPAGECODE == page.SPAGECODE && row.PK_COMPANY == LoginUser.User.PK_COMPANY && row.PK != page.PK).Count();
            if (recNum > 0)
            {
                throw new Exception("页面Code不能重复！");
            }

            // Matches on PK alone, so a soft-deleted template with the same PK is updated rather
            // than added again.
            var entity = db.KR_PAGE_TEMPLATE.SingleOrDefault(row => row.PK == page.PK);
            // A new template is stored exactly as received, flags included.
            if (entity == null)
            {
                entity = page;
                db.KR_PAGE_TEMPLATE.Add(page);
            }
            else
            {
                // This check reads the incoming object's BISPUBLIC, not the stored value.
                if (page.BISPUBLIC == true)
                {
                    throw new Exception("公共页面模板不允许修改，请先取消分享！");
                }
                // Only these display fields and the audit stamp change. Category, type, folder and
                // the sharing flags keep their stored values.
                entity.SPAGECODE = page.SPAGECODE;
                entity.SPAGENAME = page.SPAGENAME;
                entity.BISCONTAINNAV = page.BISCONTAINNAV;
                entity.BISINDEX = page.BISINDEX;
                entity.BISNAV = page.BISNAV;
                entity.BISSHOWHEADER = page.BISSHOWHEADER;
                entity.SMEMO = page.SMEMO;
                entity.SLASTTIME = DateTime.Now;
                entity.SLASTUSER = LoginUser.User.SLOGINNAME;
            }

            // The SaveChanges count is unused, and the tracked entity is returned instead.
            var recordCount = db.SaveChanges();
            return entity;
        }

        /// <summary>
        /// 方法8：批量保存页面属性方法
        /// </summary>
        /// <param name="page"></param>
        /// <returns></returns>
        public int BatchSave(KR_PAGE_TEMPLATE[] pageTemplates)
        {
            int recCount = 0;
            // SaveChanges runs only after the loop, so an exception on any item means this call
            // writes none of the batch.
            foreach (KR_PAGE_TEMPLATE pageTemplate in pageTemplates)
            {
                // The incoming flag is checked before any lookup, so an item sent with BISPUBLIC
                // true stops the batch whether it is new or existing.
                if (pageTemplate.BISPUBLIC == true)
                {
                    throw new Exception("公共页面模板不允许修改，请先取消分享！");
                }

                var entity = db.KR_PAGE_TEMPLATE.SingleOrDefault(row => row.PK == pageTemplate.PK);
                if (entity == null)
                {
                    // For a new template, any live template of the company with the same code is a
                    // conflict. Only stored rows are checked.
                    int recNum = db.KR_PAGE_TEMPLATE.Where(row => row.DR == false && row.SPAGECODE == pageTemplate.SPAGECODE && row.PK_COMPANY == LoginUser.User.PK_COMPANY).Count();
                    if (recNum > 0)
                    {
                        throw new Exception("页面Code不能重复！");
                    }

                    entity = pageTemplate;
                    // Batch-saved templates always end up private and visible, whatever flags were
                    // sent.
                    entity.BISPUBLIC = false;
                    entity.BISVISIBLE = true;
                    db.KR_PAGE_TEMPLATE.Add(pageTemplate);
                }
                else
                {
                    // For an existing template the code is checked only when it changes, so
                    // keeping the current code never conflicts with itself.
                    if (entity.SPAGECODE != pageTemplate.SPAGECODE)
                    {
                        int recNum = db.KR_PAGE_TEMPLATE.Where(row => row.DR == false && row.SPAGECODE == pageTemplate.SPAGECODE && row.PK_COMPANY == LoginUser.User.PK_COMPANY).Count();
                        if (recNum > 0)
                        {
                            throw new Exception("页面Code不能重复！");
                        }
                    }

                    entity.SPAGECODE = pageTemplate.SPAGECODE;
                    entity.SPAGENAME = pageTemplate.SPAGENAME;
                    entity.BISPUBLIC = false;
                    entity.BISVISIBLE = true;
                    entity.BISCONTAINNAV = pageTemplate.BISCONTAINNAV;
                    entity.BISINDEX = pageTemplate.BISINDEX;
                    entity.BISNAV = pageTemplate.BISNAV;
                    entity.BISSHOWHEADER = pageTemplate.BISSHOWHEADER;
                    entity.SMEMO = pageTemplate.SMEMO;
                    entity.SLASTTIME = DateTime.Now;
                    entity.SLASTUSER = LoginUser.User.SLOGINNAME;
                }
            }

            // Returns the number of rows written, covering both inserts and updates.
            recCount = db.SaveChanges();
            return recCount;
        }
        /// <summary>
        /// 方法9：保存页面内容方法
        /// </summary>
        /// <param name="page"></param>
        /// <returns></returns>
        public KR_PAGE_TEMPLATE_CONTENT SavePageContent(KR_PAGE_TEMPLATE_CONTENT model)
        {
            KR_PAGE_TEMPLATE_CONTENT row = null;

            // Works as an upsert keyed by the template PK. A missing content row is created with
            // the template's company and the current user as creator; otherwise the first existing
            // row is reused.
            var list = db.KR_PAGE_TEMPLATE_CONTENT.Where(row => row.PK == model.PK).ToList();
            if (list.Count == 0)
            {
                // Throws if the template does not exist, so content cannot be saved for an unknown
                // template.
                KR_PAGE_TEMPLATE pageTemplate = db.KR_PAGE_TEMPLATE.Single(row => row.PK == model.PK);
                row = new KR_PAGE_TEMPLATE_CONTENT();
                row.PK = model.PK;
                row.PK_COMPANY = pageTemplate.PK_COMPANY;
                row.SINPUTTIME = DateTime.Now;
                row.SINPUTUSER = LoginUser.User.SLOGINNAME;
                db.KR_PAGE_TEMPLATE_CONTENT.Add(row);
            }
            else
            {
                row = list[0];
            }

            // Every content field below is overwritten from model, null values included, so the
            // caller must send the full content and not only the changed parts.
            row.NHEIGHT = model.NHEIGHT;
            row.NWIDTH = model.NWIDTH;
            row.SBGCOLOR = model.SBGCOLOR;
            row.SBGIMAGE = model.SBGIMAGE;
            row.SBGIMAGESTYLE = model.SBGIMAGESTYLE;
            row.SBGTYPE = model.SBGTYPE;
            row.SFUNCTIONCODE = model.SFUNCTIONCODE;
            row.SCSSCODE = model.SCSSCODE;
            row.SLASTTIME = DateTime.Now;
            row.SLASTUSER = LoginUser.User.SLOGINNAME;
            row.SMEMO = model.SMEMO;
            row.SPAGECONTENT = model.SPAGECONTENT;
            row.SRENDERDONEEVENTCODE = model.SRENDERDONEEVENTCODE;

            var recordCount = db.SaveChanges();
            return row;
        }

        /// <summary>
        /// 方法9：删除页面模板
        /// </summary>
        /// <param name="PK"></param>
        /// <returns></returns>
        public int Delete(Guid[] PK)
        {
            int recCount = 0;
            // Each template is soft-deleted together with its content row and its live events. All
            // of these changes are written by the single SaveChanges after the loop.
            foreach (Guid item in PK)
            {
                // Matches on PK alone and throws for an unknown key, which stops the whole batch
                // before anything is written.
                KR_PAGE_TEMPLATE pageTemplate = (from row in db.KR_PAGE_TEMPLATE
                                                 where row.PK == item
                                                 select row).Single();
                // A public template anywhere in the array aborts the call, so GoOffline or
                // GoPrivate must clear BISPUBLIC first.
                if (pageTemplate.BISPUBLIC == true)
                {
                    throw new Exception("公共页面模板不允许删除，请先取消分享！");
                }

                pageTemplate.DR = true;
                pageTemplate.SLASTTIME = DateTime.Now;
                pageTemplate.SLASTUSER = LoginUser.User.SLOGINNAME;

                //处理KR_PAGE_TEMPLATE_CONTENT
                var pageTemplateContent = (from row in db.KR_PAGE_TEMPLATE_CONTENT
                                           where row.PK == item
                                           select row).SingleOrDefault();
                // A template may have no content row yet, because GetPageTemplateContentByPK
                // creates one only on first read.
                if (pageTemplateContent != null)
                {
                    pageTemplateContent.DR = true;
                    pageTemplateContent.SLASTTIME = DateTime.Now;
                    pageTemplateContent.SLASTUSER = LoginUser.User.SLOGINNAME;
                }

                //查询PAGE模板下所有KR_PAGE_TEMPLATE_EVENT
                List<KR_PAGE_TEMPLATE_EVENT> rows = (from row in db.KR_PAGE_TEMPLATE_EVENT
                                                     where row.PK_PAGE_TEMPLATE == item && row.DR == false
                                                     select row).ToList();
                foreach (KR_PAGE_TEMPLATE_EVENT row in rows)
                {
                    row.DR = true;
                    row.SLASTTIME = DateTime.Now;
                    row.SLASTUSER = LoginUser.User.SLOGINNAME;
                }
            }
            // Returns the rows written across templates, contents and events, so the count can
            // exceed the number of keys passed.
            recCount = db.SaveChanges();
            return recCount;

        }

        /// <summary>
        /// 从文件导入页面模板
        /// </summary>
        /// <param name="pageTemplate">页面模板导出的文件</param>
        /// <param name="folderpk"></param>
        /// <returns></returns>
        public int ImportByPage(Guid pk_compnay, Stream file, Guid? folderpk = null, int category = 1)
        {
            // 保存文件到临时位置
            string folder = Path.Combine(Directory.GetCurrentDirectory(), "temporaryfolder");
            // The upload is copied to a file with a fresh GUID name under temporaryfolder in the
            // current directory, because ExportDbContext is opened from a file path rather than
            // from the stream.
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            string tempFilename = Path.Combine(folder, Guid.NewGuid().ToString() + "in.sqlite");
            using (FileStream fs = new FileStream(tempFilename, FileMode.Create, FileAccess.Write))
            {
                file.CopyTo(fs);
            }

            // The file's KR_PAGE, KR_PAGE_CONTENT and KR_PAGE_EVENT rows are read through this
            // separate context. Each page becomes a new template in db under pk_compnay, and
            // nothing is written back to the file.
            using (ExportDbContext exportDbContext = new ExportDbContext(tempFilename))
            {
                foreach (KR_PAGE page in exportDbContext.KR_PAGE)
                {
                    //增加页面模板
                    KR_PAGE_TEMPLATE pageTemplate = new KR_PAGE_TEMPLATE();
                    // A new PK is generated for each imported template. The page's own PK is used
                    // only to find its content and events inside the file.
                    Guid pageTemplatePk = Guid.NewGuid();

                    DateTime now = DateTime.Now;

                    // Content rows are found by sharing the page's PK, and events by PK_PAGE,
                    // skipping soft-deleted ones.
                    List<KR_PAGE_CONTENT> pageContentList = (from row in exportDbContext.KR_PAGE_CONTENT
                                                             where row.PK == page.PK
                                                             select row).ToList();
                    List<KR_PAGE_EVENT> pageEventList = (from row in exportDbContext.KR_PAGE_EVENT
                                                         where row.PK_PAGE == page.PK && row.DR == false
                                                         select row).ToList();
                    pageTemplate.PK = pageTemplatePk;
                    pageTemplate.PK_COMPANY = pk_compnay;
                    pageTemplate.PK_FOLDER = folderpk;
                    pageTemplate.SPAGECODE = page.SPAGECODE;
                    pageTemplate.SPAGENAME = page.SPAGENAME;
                    pageTemplate.SPAGETYPE = page.SPAGETYPE;
                    // Every imported template gets the caller's category and an empty image, and
                    // is private and visible. No code-uniqueness check is made here, unlike in
                    // Save.
                    pageTemplate.SPAGECATEGORY = category;
                    pageTemplate.SPAGEIMAGE = "";
                    pageTemplate.BISVISIBLE = true;
                    pageTemplate.BISPUBLIC = false;
                    pageTemplate.BISINDEX = page.BISINDEX;
                    pageTemplate.BISNAV = page.BISNAV;
                    pageTemplate.BISCONTAINNAV = page.BISCONTAINNAV;
                    pageTemplate.BISSHOWHEADER = page.BISSHOWHEADER;
                    pageTemplate.SMEMO = page.SMEMO;
                    pageTemplate.SLASTTIME = now;
                    pageTemplate.SINPUTTIME = now;
                    pageTemplate.SINPUTUSER = LoginUser.User.SLOGINNAME;
                    pageTemplate.SLASTUSER = LoginUser.User.SLOGINNAME;
                    db.KR_PAGE_TEMPLATE.Add(pageTemplate);

                    //增加Content
                    foreach (KR_PAGE_CONTENT pageContent in pageContentList)
                    {
                        KR_PAGE_TEMPLATE_CONTENT pageTemplateContent = new KR_PAGE_TEMPLATE_CONTENT();
                        // Content is keyed by the new template PK, which carries the one-to-one
                        // link from the file into this database.
                        pageTemplateContent.PK = pageTemplatePk;
                        pageTemplateContent.PK_COMPANY = pk_compnay;
                        pageTemplateContent.SPAGECONTENT = pageContent.SPAGECONTENT;
                        pageTemplateContent.SRENDERDONEEVENTCODE = pageContent.SRENDERDONEEVENTCODE;
                        pageTemplateContent.SFUNCTIONCODE = pageContent.SFUNCTIONCODE;
                        pageTemplateContent.NHEIGHT = pageContent.NHEIGHT;
                        pageTemplateContent.NWIDTH = pageContent.NWIDTH;
                        pageTemplateContent.SMEMO = pageContent.SMEMO;
                        pageTemplateContent.SCSSCODE = pageContent.SCSSCODE;
                        pageTemplateContent.SBGTYPE = pageContent.SBGTYPE;
                        pageTemplateContent.SBGCOLOR = pageContent.SBGCOLOR;
                        pageTemplateContent.SBGIMAGE = pageContent.SBGIMAGE;
                        pageTemplateContent.SBGIMAGESTYLE = pageContent.SBGIMAGESTYLE;
                        pageTemplateContent.SLASTTIME = now;
                        pageTemplateContent.SINPUTTIME = now;
                        pageTemplateContent.SINPUTUSER = LoginUser.User.SLOGINNAME;
                        pageTemplateContent.SLASTUSER = LoginUser.User.SLOGINNAME;
                        db.KR_PAGE_TEMPLATE_CONTENT.Add(pageTemplateContent);
                    }

                    //增加事件 KR_PAGE_TEMPLATE_EVENT
                    foreach (KR_PAGE_EVENT pageEvent in pageEventList)
                    {
                        KR_PAGE_TEMPLATE_EVENT pageTemplateEvent = new KR_PAGE_TEMPLATE_EVENT();
                        // Events get fresh keys and point at the new template, while their type,
                        // cell and code come from the file.
                        pageTemplateEvent.PK = Guid.NewGuid();
                        pageTemplateEvent.PK_PAGE_TEMPLATE = pageTemplatePk;
                        pageTemplateEvent.STYPE = pageEvent.STYPE;
                        pageTemplateEvent.SCELLID = pageEvent.SCELLID;
                        pageTemplateEvent.SCODE = pageEvent.SCODE;
                        pageTemplateEvent.SLASTTIME = now;
                        pageTemplateEvent.SINPUTTIME = now;
                        pageTemplateEvent.SINPUTUSER = LoginUser.User.SLOGINNAME;
                        pageTemplateEvent.SLASTUSER = LoginUser.User.SLOGINNAME;
                        db.KR_PAGE_TEMPLATE_EVENT.Add(pageTemplateEvent);
                    }
                }
            }
            // The file is deleted once the using block has disposed the file context. The imported
            // rows are written only by the SaveChanges that follows, and its count, covering
            // templates, contents and events, is returned.
            File.Delete(tempFilename);
            int recCount = db.SaveChanges();
            return recCount;
        }

        public KR_PAGE_CONTENT CreatePageContentByPageTempalte(Guid pk, Guid pk_page)
        {
            KR_PAGE_CONTENT row = null;

            // Copies a template onto a page, where pk is the template and pk_page is the page.
            // Page content is looked up by the page PK and created under the page's
            // PK_UPPER_ENTITY when absent.
            List<KR_PAGE_CONTENT> list = db.KR_PAGE_CONTENT.Where(row => row.PK == pk_page).ToList();
            if (list.Count == 0)
            {
                KR_PAGE page = db.KR_PAGE.Single(row => row.PK == pk_page);
                row = new KR_PAGE_CONTENT();
                row.PK = pk_page;
                row.PK_UPPER_ENTITY = page.PK_UPPER_ENTITY;
                row.SINPUTTIME = DateTime.Now;
                row.SINPUTUSER = LoginUser.User.SLOGINNAME;
                db.KR_PAGE_CONTENT.Add(row);
            }
            else
            {
                row = list[0];
            }


            // This call may create and save an empty template content. That SaveChanges also
            // writes the page content added above, since both go through db.
            KR_PAGE_TEMPLATE_CONTENT templateContent = GetPageTemplateContentByPK(pk);
            // Every content field is replaced by the template's, so the earlier page content is
            // overwritten.
            row.NHEIGHT = templateContent.NHEIGHT;
            row.NWIDTH = templateContent.NWIDTH;
            row.SBGCOLOR = templateContent.SBGCOLOR;
            row.SBGIMAGE = templateContent.SBGIMAGE;
            row.SBGIMAGESTYLE = templateContent.SBGIMAGESTYLE;
            row.SBGTYPE = templateContent.SBGTYPE;
            row.SFUNCTIONCODE = templateContent.SFUNCTIONCODE;
            row.SCSSCODE = templateContent.SCSSCODE;
            row.SLASTTIME = DateTime.Now;
            row.SLASTUSER = LoginUser.User.SLOGINNAME;
            row.SMEMO = templateContent.SMEMO;
            row.SPAGECONTENT = templateContent.SPAGECONTENT;
            row.SRENDERDONEEVENTCODE = templateContent.SRENDERDONEEVENTCODE;

            // All existing events of the page, deleted or not, are marked deleted before the
            // template's live events are copied in as new rows. The page therefore ends up with
            // exactly the template's set of events.
            List<KR_PAGE_EVENT> pageEventList = (from p in db.KR_PAGE_EVENT
                                                 where p.PK_PAGE == pk_page
                                                 select p).ToList();
            foreach (KR_PAGE_EVENT pageEvent in pageEventList)
            {
                pageEvent.DR = true;
                pageEvent.SLASTTIME = DateTime.Now;
                pageEvent.SLASTUSER = LoginUser.User.SLOGINNAME;
            }

            List<KR_PAGE_TEMPLATE_EVENT> pageTemplateEventList = (from p in db.KR_PAGE_TEMPLATE_EVENT
                                                                  where p.PK_PAGE_TEMPLATE == pk && p.DR == false
                                                                  select p).ToList();
            foreach (KR_PAGE_TEMPLATE_EVENT pageTemplateEvent in pageTemplateEventList)
            {
                KR_PAGE_EVENT pageEvent = new KR_PAGE_EVENT();
                pageEvent.PK = Guid.NewGuid();
                pageEvent.PK_PAGE = pk_page;
                pageEvent.STYPE = pageTemplateEvent.STYPE;
                pageEvent.SCELLID = pageTemplateEvent.SCELLID;
                pageEvent.SCODE = pageTemplateEvent.SCODE;
                pageEvent.SLASTTIME = DateTime.Now;
                pageEvent.SINPUTTIME = DateTime.Now;
                pageEvent.SINPUTUSER = LoginUser.User.SLOGINNAME;
                pageEvent.SLASTUSER = LoginUser.User.SLOGINNAME;
                db.KR_PAGE_EVENT.Add(pageEvent);
            }

            // All remaining changes are written together here, and the page content row is
            // returned.
            var recordCount = db.SaveChanges();
            return row;
        }

        public KR_PAGE_TEMPLATE_EVENT GetPageTemplateEventByCellID(Guid cellid, Guid pk_page_template, KR_PAGE_EVENT_STYPE stype)
        {
            // Gets or creates the event for one cell and type on a template. SingleOrDefault
            // throws if more than one live row matches.
            KR_PAGE_TEMPLATE_EVENT row = db.KR_PAGE_TEMPLATE_EVENT.SingleOrDefault(row => row.PK_PAGE_TEMPLATE == pk_page_template && row.SCELLID == cellid && row.STYPE == stype && row.DR == false);
            if (row == null)
            {
                row = new KR_PAGE_TEMPLATE_EVENT();
                row.PK_PAGE_TEMPLATE = pk_page_template;
                row.SCELLID = cellid;
                row.STYPE = stype;
                row.SINPUTTIME = DateTime.Now;
                row.SINPUTUSER = LoginUser.User.SLOGINNAME;
                db.KR_PAGE_TEMPLATE_EVENT.Add(row);
                // The new event is saved immediately so that SavePageTemplateEvent, which loads by
                // PK with Single, can find it later.
                db.SaveChanges();
            }
            return row;
        }

        /// <summary>
        /// 保存页面模板事件
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public KR_PAGE_TEMPLATE_EVENT SavePageTemplateEvent(KR_PAGE_TEMPLATE_EVENT model)
        {
            // Throws if the event has not been stored yet, for example by
            // GetPageTemplateEventByCellID.
            KR_PAGE_TEMPLATE_EVENT row = db.KR_PAGE_TEMPLATE_EVENT.Single(row => row.PK == model.PK);
            row.PK_PAGE_TEMPLATE = model.PK_PAGE_TEMPLATE;
            row.SCELLID = model.SCELLID;
            row.SCODE = model.SCODE;
            row.SMEMO = model.SMEMO;
            row.STYPE = model.STYPE;
            row.SLASTTIME = DateTime.Now;
            row.SLASTUSER = LoginUser.User.SLOGINNAME;
            // DR is taken from model, so this call can also soft-delete or restore an event.
            row.DR = model.DR;
            db.SaveChanges();
            return row;
        }

        /// <summary>
        /// 设置为共享
        /// </summary>
        /// <param name="PK"></param>
        /// <returns></returns>
        public int GoPublic(Guid PK)
        {
            KR_PAGE_TEMPLATE row = db.KR_PAGE_TEMPLATE.SingleOrDefault(row => row.PK == PK);
            if (row == null)
            {
                throw new Exception("没有找到模板");
            }

            // Sharing sets BISSHARE only. That places the template in GetPublicPageApplication's
            // list while BISPUBLIC stays as it was.
            row.BISSHARE = true;
            row.SLASTTIME = DateTime.Now;
            row.SLASTUSER = LoginUser.User.SLOGINNAME;
            int recCount = db.SaveChanges();
            return recCount;
        }

        /// <summary>
        /// 设置为PRIVATE
        /// </summary>
        /// <param name="PK"></param>
        /// <returns></returns>
        public int GoPrivate(Guid PK)
        {
            KR_PAGE_TEMPLATE row = db.KR_PAGE_TEMPLATE.SingleOrDefault(row => row.PK == PK);
            if (row == null)
            {
                throw new Exception("没有找到模板");
            }

            // Clears both flags, which removes the template from both public lists and lets Delete
            // accept it again.
            row.BISSHARE = false;
            row.BISPUBLIC = false;
            row.SLASTTIME = DateTime.Now;
            row.SLASTUSER = LoginUser.User.SLOGINNAME;
            int recCount = db.SaveChanges();
            return recCount;
        }

        /// <summary>
        /// 分页查询共享的页面模板
        /// </summary>
        /// <returns></returns>
        public object GetPublicPageApplication(int PAGETEMPLATECATEGORY = 0, int PAGEINDEX = 0, int PAGESIZE = 12)
        {
            var tempList = db.KR_PAGE_TEMPLATE.Where(row => row.DR == false).ToList();

            IQueryable<KR_PAGE_TEMPLATE> tempQuery = null;



            if (PAGETEMPLATECATEGORY == 0) //模板类型为全部的情况
            {
                // Lists templates that are shared but not yet public, live and visible, newest
                // first. Once GoOnline sets BISPUBLIC they move to GetPublicPageTemplate's list.
                tempQuery = (from row in db.KR_PAGE_TEMPLATE
                             where row.DR == false && row.BISPUBLIC == false && row.BISSHARE == true && row.BISVISIBLE == true
                             orderby row.SINPUTTIME descending
                             select row);
            }
            else
            {
                tempQuery = (from row in db.KR_PAGE_TEMPLATE
                             where row.DR == false && row.BISPUBLIC == false && row.BISSHARE == true && row.BISVISIBLE == true && row.SPAGECATEGORY == PAGETEMPLATECATEGORY
                             orderby row.SINPUTTIME descending
                             select row);
            }

            // Paging follows the same zero-based scheme as GetPublicPageTemplate.
            int totalCount = tempQuery.Count();

            List<KR_PAGE_TEMPLATE> templist = new List<KR_PAGE_TEMPLATE>();
            if (totalCount > PAGEINDEX * PAGESIZE)
            {
                templist = tempQuery.Skip(PAGEINDEX * PAGESIZE).Take(PAGESIZE).ToList();
            }

            return new
            {
                root = templist,
                totalCount = totalCount,
                PAGESIZE = PAGESIZE
            };
        }

        /// <summary>
        /// 设置为Online
        /// </summary>
        /// <param name="PK"></param>
        /// <returns></returns>
        public int GoOnline(Guid PK)
        {
            KR_PAGE_TEMPLATE row = db.KR_PAGE_TEMPLATE.SingleOrDefault(row => row.PK == PK);
            if (row == null)
            {
                throw new Exception("没有找到模板");
            }

            // Putting a template online makes GetPublicPageTemplate and GetPublicPageTemplteByCode
            // find it and makes Delete refuse it. BISSHARE is left unchanged.
            row.BISPUBLIC = true;
            row.SLASTTIME = DateTime.Now;
            row.SLASTUSER = LoginUser.User.SLOGINNAME;
            int recCount = db.SaveChanges();
            return recCount;
        }

        /// <summary>
        /// 设置为Offline
        /// </summary>
        /// <param name="PK"></param>
        /// <returns></returns>
        public int GoOffline(Guid PK)
        {
            KR_PAGE_TEMPLATE row = db.KR_PAGE_TEMPLATE.SingleOrDefault(row => row.PK == PK);
            if (row == null)
            {
                throw new Exception("没有找到模板");
            }

            // Takes the template off the public lists without touching BISSHARE, so a template
            // that is still shared and visible returns to GetPublicPageApplication's list.
            row.BISPUBLIC = false;
            row.SLASTTIME = DateTime.Now;
            row.SLASTUSER = LoginUser.User.SLOGINNAME;
            int recCount = db.SaveChanges();
            return recCount;
        }

        /// <summary>
        /// 将平台的页面模板导入到公司下
        /// </summary>
        /// <param name="pageTemplatePKs">页面模板主键</param>
        /// <param name="loginName">loginname 平台超级管理员登录账号</param>
        /// <returns></returns>
        public int ExportToCompanyPageTemplate(List<Guid> pageTemplatePKs, string loginName)
        {
            // The target company is the company of the live user with this login name.
            KR_USER user = db.KR_USER.SingleOrDefault(row => row.SLOGINNAME == loginName && row.DR == false);
            Guid companyPK = user.PK_COMPANY;

            foreach (Guid pageTemplatePK in pageTemplatePKs)
            {
                // 判断PK_COMPANY是否已经存过相应的PAGE_TEMPLATE
                KR_PAGE_TEMPLATE existingPageTemplate = db.KR_PAGE_TEMPLATE.
                    SingleOrDefault(row => row.PK_PAGE == pageTemplatePK
                    && row.DR == false
                    && row.PK_COMPANY == companyPK);

                if (existingPageTemplate != null)
                {
                    throw new Exception("选择的公司已经导出过此页面模板，不能重复导出");
                }

                // The source must be a live template. Its display fields are copied, while the
                // copy starts private, unshared and visible.
                KR_PAGE_TEMPLATE fromPageTemplate = db.KR_PAGE_TEMPLATE.SingleOrDefault(row => row.PK == pageTemplatePK && row.DR == false);

                //处理页面模板的导出
                KR_PAGE_TEMPLATE toPageTemplate = new KR_PAGE_TEMPLATE();

                toPageTemplate.PK_COMPANY = companyPK;
                toPageTemplate.PK_PAGE = pageTemplatePK;
                toPageTemplate.SPAGECODE = fromPageTemplate.SPAGECODE;
                toPageTemplate.SPAGENAME = fromPageTemplate.SPAGENAME;
                toPageTemplate.SPAGETYPE = fromPageTemplate.SPAGETYPE;
                toPageTemplate.SPAGEIMAGE = fromPageTemplate.SPAGEIMAGE;
                toPageTemplate.BISVISIBLE = true;
                toPageTemplate.BISPUBLIC = false;
                toPageTemplate.BISSHARE = false;
                toPageTemplate.BISINDEX = fromPageTemplate.BISINDEX;
                toPageTemplate.BISNAV = fromPageTemplate.BISNAV;
                toPageTemplate.BISCONTAINNAV = fromPageTemplate.BISCONTAINNAV;
                toPageTemplate.BISSHOWHEADER = fromPageTemplate.BISSHOWHEADER;
                toPageTemplate.SMEMO = fromPageTemplate.SMEMO;
                toPageTemplate.SLASTTIME = DateTime.Now;
                toPageTemplate.SINPUTTIME = DateTime.Now;
                toPageTemplate.SINPUTUSER = LoginUser.User.SLOGINNAME;
                toPageTemplate.SLASTUSER = LoginUser.User.SLOGINNAME;
                db.KR_PAGE_TEMPLATE.Add(toPageTemplate);


                //处理页面模板内容的导出
                KR_PAGE_TEMPLATE_CONTENT fromTemplateContent = db.KR_PAGE_TEMPLATE_CONTENT.SingleOrDefault(row => row.PK == pageTemplatePK && row.DR == false) ?? new KR_PAGE_TEMPLATE_CONTENT();
                KR_PAGE_TEMPLATE_CONTENT toTemplateContent = new KR_PAGE_TEMPLATE_CONTENT();
                // Content is keyed by the copy's PK to keep the one-to-one link.
                toTemplateContent.PK = toPageTemplate.PK;
                toTemplateContent.PK_COMPANY = companyPK;
                toTemplateContent.SPAGECONTENT = fromTemplateContent.SPAGECONTENT;
                toTemplateContent.SRENDERDONEEVENTCODE = fromTemplateContent.SRENDERDONEEVENTCODE;
                toTemplateContent.SFUNCTIONCODE = fromTemplateContent.SFUNCTIONCODE;
                toTemplateContent.NHEIGHT = fromTemplateContent.NHEIGHT;
                toTemplateContent.NWIDTH = fromTemplateContent.NWIDTH;
                toTemplateContent.SMEMO = fromTemplateContent.SMEMO;
                toTemplateContent.SCSSCODE = fromTemplateContent.SCSSCODE;
                toTemplateContent.SBGTYPE = fromTemplateContent.SBGTYPE;
                toTemplateContent.SBGCOLOR = fromTemplateContent.SBGCOLOR;
                toTemplateContent.SBGIMAGE = fromTemplateContent.SBGIMAGE;
                toTemplateContent.SBGIMAGESTYLE = fromTemplateContent.SBGIMAGESTYLE;
                toTemplateContent.SLASTTIME = DateTime.Now;
                toTemplateContent.SINPUTTIME = DateTime.Now;
                toTemplateContent.SINPUTUSER = LoginUser.User.SLOGINNAME;
                toTemplateContent.SLASTUSER = LoginUser.User.SLOGINNAME;
                db.KR_PAGE_TEMPLATE_CONTENT.Add(toTemplateContent);


                //处理页面模板事件的导出
                List<KR_PAGE_TEMPLATE_EVENT> fromTemplateEvents = db.KR_PAGE_TEMPLATE_EVENT.Where(row => row.PK_PAGE_TEMPLATE == pageTemplatePK && row.DR == false).ToList();
                if (fromTemplateEvents.Count() > 0)
                {
                    foreach (KR_PAGE_TEMPLATE_EVENT fromPageTemplateEvent in fromTemplateEvents)
                    {
                        KR_PAGE_TEMPLATE_EVENT toPageTemplateEvent = new KR_PAGE_TEMPLATE_EVENT();
                        toPageTemplateEvent.PK_PAGE_TEMPLATE = toPageTemplate.PK;
                        toPageTemplateEvent.STYPE = fromPageTemplateEvent.STYPE;
                        toPageTemplateEvent.SCELLID = fromPageTemplateEvent.SCELLID;
                        toPageTemplateEvent.SCODE = fromPageTemplateEvent.SCODE;
                        toPageTemplateEvent.SLASTTIME = DateTime.Now;
                        toPageTemplateEvent.SINPUTTIME = DateTime.Now;
                        toPageTemplateEvent.SINPUTUSER = LoginUser.User.SLOGINNAME;
                        toPageTemplateEvent.SLASTUSER = LoginUser.User.SLOGINNAME;
                        db.KR_PAGE_TEMPLATE_EVENT.Add(toPageTemplateEvent);
                    }
                }
            }
            // Nothing is written until this point, so a duplicate found for any key in the list
            // stops the whole export.
            int recCount = db.SaveChanges();
            return recCount;
        }
    }
}
