/*
 * Serves the protocol list: it reads undeleted protocols that have no company, builds new records
 * stamped with the current login, and upserts or soft-deletes by PK. Both write methods return the
 * refreshed list, so the caller needs no second read.
 */
using Ixvino.IMR.Helper;
using Ixvino.IMR.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixvino.IMR.WebApi
{
    public class Protocol : BaseApi
    {
        public List<KR_PROTOCOL> GetProtocolList()
        {
            // Newest first by input time; rows with DR set or with any PK_COMPANY are left out.
            List<KR_PROTOCOL> list = db.KR_PROTOCOL
                .Where(row => row.DR == false && row.PK_COMPANY == null)
                .OrderByDescending(row => row.SINPUTTIME).ToList();
            return list;
        }

        public KR_PROTOCOL GetNew()
        {
            KR_PROTOCOL protocol = new KR_PROTOCOL();
            protocol.SINPUTTIME = DateTime.Now;
            protocol.SINPUTUSER = LoginUser.User.SLOGINNAME;
            return protocol;
        }

        public List<KR_PROTOCOL> Save(KR_PROTOCOL protocol)
        {
            // An unknown PK inserts the object as given; a known PK copies only these four fields
            // plus the last-change stamps.
            var p = db.KR_PROTOCOL.SingleOrDefault(row => row.PK == protocol.PK);
            if (p == null)
            {
                db.KR_PROTOCOL.Add(protocol);
            }
            else
            {
                p.SDLLFILE = protocol.SDLLFILE;
                p.SMEMO = protocol.SMEMO;
                p.SPROTOCOLNAME = protocol.SPROTOCOLNAME;
                p.STYPENAME = protocol.STYPENAME;
                p.SLASTTIME = DateTime.Now;
                p.SLASTUSER = LoginUser.User.SLOGINNAME;
            }
            int i = db.SaveChanges();
            return GetProtocolList();
        }

        public List<KR_PROTOCOL> Delete( Guid PK)
        {
            // Single throws if no row has this PK; the row is only flagged DR, so it drops out of
            // GetProtocolList but stays stored.
            KR_PROTOCOL protocol = db.KR_PROTOCOL.Single(row => row.PK == PK);
            protocol.DR = true;
            protocol.SLASTTIME = DateTime.Now;
            protocol.SLASTUSER = LoginUser.User.SLOGINNAME;
            int i = db.SaveChanges();
            return GetProtocolList();
        }
    }
}
