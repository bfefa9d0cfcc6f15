/*
 * Serves KR_WIDGET rows through the shared db context from BaseApi: grouped by category, paged,
 * read by key, saved and soft-deleted. Rows with DR set are treated as deleted by the read
 * methods. Save and Delete stamp SLASTTIME and SLASTUSER from LoginUser before one SaveChanges
 * call.
 */
using Ixvino.IMR.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixvino.IMR.WebApi
{
	public class Widget:BaseApi
    {
		/// <summary>
		/// 获取全部自定义组件，以类别存储
		/// </summary>
		/// <returns></returns>
		public Dictionary<string, List<KR_WIDGET>> GetAllGroupByCategory()
		{
			/*
			 * 取全部组件
			 * 取全部类别
			 * 以类别为key把组件保存
			 */
			var categoies = from row in db.KR_WIDGET orderby row.CATEGORY select row.CATEGORY;
			// The list has one entry per widget row, so categories repeat; deleted and unavailable
			// rows still contribute their category.
			var categorylist = categoies.ToList();

			Dictionary<string, List<KR_WIDGET>> dictlist = new Dictionary<string, List<KR_WIDGET>>();
			foreach (int category in categorylist)
			{
				// A category whose widgets are all deleted or unavailable still gets a key, with
				// an empty list.
				var widgets = from row in db.KR_WIDGET where row.CATEGORY == category && row.ISAVAIABLE && !row.DR orderby row.CATEGOGYSORT select row;
				// TryAdd ignores repeated categories, so each key keeps the list from its first
				// occurrence.
				dictlist.TryAdd(category.ToString(), widgets.ToList());
			}

			return dictlist;
		}
		/// <summary>
		/// 获取自定义组件列表,分页
		/// </summary>
		/// <param name="pageIndex">页码（从0开始）</param>
		/// <param name="pageSize">每页条数（默认10）</param>
		/// <param name="pk_company">公司pk（可空）</param>
		/// <param name="widgetType">组件类型</param>
		/// <param name="isAvailable">是否可用</param>
		/// <returns></returns>
		public object GetListByPage(int pageIndex, WIDGETTYPE widgetType,int pageSize = 10, Guid? pk_company = null, bool? isAvailable = null)
		{
			List<KR_WIDGET> widgets = new List<KR_WIDGET>();

			var queryWidget = from row in db.KR_WIDGET where !row.DR select row;
			if (pk_company != null)
			{	//该公司
				if (isAvailable == null)
				{
					queryWidget = from row in db.KR_WIDGET where !row.DR && row.PK_COMPANY == pk_company && row.TYPE == widgetType
								  select row;
				}
				else
				{
					queryWidget = from row in db.KR_WIDGET
								  where !row.DR && row.PK_COMPANY == pk_company && row.TYPE == widgetType && row.ISAVAIABLE == isAvailable
								  select row;
				}
			}
			else
			{   //全部公司
				if (isAvailable == null)
				{
					queryWidget = from row in db.KR_WIDGET where !row.DR && row.TYPE==widgetType select row;
				}
				else
				{
					queryWidget = from row in db.KR_WIDGET
								  where !row.DR && row.TYPE == widgetType && row.ISAVAIABLE == isAvailable
								  select row;
				}
			}

			// A fixed order by input time keeps Skip and Take consistent between requests.
			var queryWidgets = queryWidget.OrderBy(row => row.SINPUTTIME);
			int total = queryWidgets.Count();
			// With pageSize 10 and total 25, page 2 skips 20 and returns 5 rows; with total 20,
			// page 2 returns an empty list.
			if (total > pageIndex*pageSize)
			{
				widgets = queryWidgets.Skip(pageIndex*pageSize).Take(pageSize).ToList();
			}

			return new { rows = widgets, total = total, pagesize = pageSize };
		}

		/// <summary>
		/// 通过pk获取自定义组件
		/// </summary>
		/// <param name="pk">组件pk</param>
		/// <returns></returns>
		public KR_WIDGET GetByPK(Guid pk)
		{
			var query = from row in db.KR_WIDGET where row.PK == pk && !row.DR select row;

			// Single throws when the key is missing or the row is soft-deleted.
			KR_WIDGET widget = query.Single();
			return widget;
		}

		/// <summary>
		/// 保存自定义组件
		/// </summary>
		/// <param name="widget">自定义组件</param>
		/// <returns></returns>
		public KR_WIDGET Save(KR_WIDGET widget)
		{
			// This lookup ignores DR, so saving the key of a soft-deleted row updates it in place
			// and leaves DR set.
			var widgetRow = db.KR_WIDGET.SingleOrDefault(row => row.PK == widget.PK);
			if (widgetRow == null)
			{
                //对于通用动态组件编码不能重复判断
                if(widget.PK_COMPANY==null)
                {
                    // Widgets without a company are stored under Guid.Empty so they compare equal
                    // in the duplicate-code check.
                    widget.PK_COMPANY = Guid.Empty;
                }
                // The type test reads the incoming widget, so only dynamic widgets are checked;
                // matching rows may be of any type.
                var codeCount= db.KR_WIDGET.Where(row=> row.PK_COMPANY == widget.PK_COMPANY && row.CODE == widget.CODE && !row.DR && widget.TYPE==WIDGETTYPE.动态组件).Count();
                if (codeCount>0)
                {
                    throw new Exception("动态组件编码不能重复");
                }
                db.KR_WIDGET.Add(widget);
				widgetRow = widget;
			}
			else
			{
                //对于通用动态组件编码不能重复判断
                if (widget.PK_COMPANY == null)
                {
                    widget.PK_COMPANY = Guid.Empty;
                }
                // Excluding the row's own key lets a widget be re-saved with its unchanged code.
                var codeCount = db.KR_WIDGET.Where(row => row.PK != widget.PK && row.PK_COMPANY == widget.PK_COMPANY && row.CODE == widget.CODE && !row.DR && widget.TYPE == WIDGETTYPE.动态组件).Count();
                if (codeCount > 0)
                {
                    throw new Exception("动态组件编码不能重复");
                }
                // PK_COMPANY and TYPE are not copied, so an existing row keeps its original
                // company and type.
                widgetRow.NAME = widget.NAME;
				widgetRow.CODE = widget.CODE;
				widgetRow.CONTENT = widget.CONTENT;
				widgetRow.CSSCONTENT = widget.CSSCONTENT;
				widgetRow.CATEGORY = widget.CATEGORY;
				widgetRow.CATEGOGYSORT = widget.CATEGOGYSORT;
				widgetRow.IMAGE = widget.IMAGE;
				widgetRow.ISAVAIABLE = widget.ISAVAIABLE;
				widgetRow.SMEMO = widget.SMEMO;
                widgetRow.SLASTTIME = DateTime.Now;
                widgetRow.SLASTUSER = LoginUser.User.SLOGINNAME;
            }
			// New rows are inserted without the last-time and last-user stamps set here.
			int changed = db.SaveChanges();
			return widgetRow;
		}

		/// <summary>
		/// 删除自定义组件
		/// </summary>
		/// <param name="pk">要删除自定义组件的pk数组</param>
		/// <returns></returns>
		public int Delete(Guid[] pk)
		{
			// Keys with no row are skipped, and rows already deleted are re-stamped.
			var datas = from row in db.KR_WIDGET where pk.Contains(row.PK) select row;
			foreach (var widgetRow in datas)
			{
				widgetRow.DR = true;
				widgetRow.SLASTTIME = DateTime.Now;
				widgetRow.SLASTUSER = LoginUser.User.SLOGINNAME;
			}
			int changed = db.SaveChanges();
			// The SaveChanges count is returned; an empty array gives 0.
			return changed;
		}
    }
}
