/*
 * Finds or creates the page event for a page, upper entity, cell ID and type, skipping rows
 * flagged DR, and overwrites a stored event from a caller's model; both methods stamp the current
 * time and login name and save at once.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Transactions;

using Ixvino.IMR.Model;
using static Ixvino.IMR.Model.KR_PAGE_EVENT;

namespace Ixvino.IMR.WebApi
{
    public class PageEvent :BaseApi
    {
        public KR_PAGE_EVENT GetPageEventByCellID(Guid cellid, Guid PK_PAGE, Guid PK_UPPER_ENTITY, KR_PAGE_EVENT_STYPE stype)
        {
            // SingleOrDefault throws if two live rows share these four keys.
            KR_PAGE_EVENT pageevent = db.KR_PAGE_EVENT.SingleOrDefault(row => row.PK_PAGE == PK_PAGE && row.PK_UPPER_ENTITY == PK_UPPER_ENTITY && row.SCELLID == cellid && row.STYPE == stype && !row.DR);
            if (pageevent == null)
            {
                pageevent = new KR_PAGE_EVENT();
                pageevent.PK_PAGE = PK_PAGE;
                pageevent.PK_UPPER_ENTITY = PK_UPPER_ENTITY;
                pageevent.SCELLID = cellid;
                pageevent.STYPE = stype;
                pageevent.SINPUTTIME = DateTime.Now;
                pageevent.SINPUTUSER = LoginUser.User.SLOGINNAME;
                db.KR_PAGE_EVENT.Add(pageevent);
                // Saved now so the new row is stored before return, where SavePageEvent can find
                // it by PK.
                db.SaveChanges();
            }
            return pageevent;
        }
        public KR_PAGE_EVENT SavePageEvent(KR_PAGE_EVENT model)
        {
            // Single throws unless exactly one row has model.PK.
            KR_PAGE_EVENT pageevent = db.KR_PAGE_EVENT.Single(row => row.PK == model.PK);
            pageevent.PK_PAGE = model.PK_PAGE;
            pageevent.PK_UPPER_ENTITY = model.PK_UPPER_ENTITY;
            pageevent.SCELLID = model.SCELLID;
            pageevent.SCODE = model.SCODE;
            pageevent.SMEMO = model.SMEMO;
            pageevent.STYPE = model.STYPE;
            pageevent.SLASTTIME = DateTime.Now;
            pageevent.SLASTUSER = LoginUser.User.SLOGINNAME;
            // Setting DR hides the row from GetPageEventByCellID, whose next call would create a
            // new one.
            pageevent.DR = model.DR;
            db.SaveChanges();
            return pageevent;
        }
    }
}
