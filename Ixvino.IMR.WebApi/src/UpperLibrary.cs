/*
 * Manages KR_UPPER records through the db context from BaseApi. GetList reads the rows not flagged
 * as deleted. GetNew fills in an unsaved entity with the input time and the logged-in login name.
 * Save and Delete write through SaveChanges and then return a fresh GetList, so the caller always
 * gets the whole list back. Deleting is soft: it sets DR to true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixvino.IMR.Model;

namespace Ixvino.IMR.WebApi
{
    /// <summary>
    /// 厂商库
    /// </summary>
    public class UpperLibrary : BaseApi
    {
        /// <summary>
        /// 获取
        /// </summary>
        /// <returns></returns>
        public List<KR_UPPER> GetList()
        {
            // Rows with DR true are left out, and the rest are sorted by SUPPERCODE, highest
            // first.
            List<KR_UPPER> list = db.KR_UPPER.Where(row => row.DR != true).OrderByDescending(row => row.SUPPERCODE).ToList();

            return list;
        }
        /// <summary>
        /// 新建实体
        /// </summary>
        /// <returns></returns>
        public KR_UPPER GetNew()
        {
            KR_UPPER Model = new KR_UPPER();
            Model.SINPUTTIME = DateTime.Now;
            Model.SINPUTUSER = LoginUser.User.SLOGINNAME;


            return Model;
        }
        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="savemodel"></param>
        /// <returns></returns>
        public List<KR_UPPER> Save(KR_UPPER savemodel)
        {
            // A PK not found in the table means insert, and the incoming object is added as it is,
            // with its own PK and input fields. Otherwise only the listed fields are copied onto
            // the tracked row, and PK, DR and input time/user stay as stored.
            var data = db.KR_UPPER.SingleOrDefault(row => row.PK == savemodel.PK);

            if (data == null)
            {
                db.KR_UPPER.Add(savemodel);
            }
            else
            {
                data.SUPPERCODE = savemodel.SUPPERCODE;
                data.SUPPERMODEL = savemodel.SUPPERMODEL;
                data.SSORT = savemodel.SSORT;
                data.BISVALID = savemodel.BISVALID;
                data.SVALIDTIME = savemodel.SVALIDTIME;
                data.NPRICE = savemodel.NPRICE;
                data.SDESC = savemodel.SDESC;
                data.SMEMO = savemodel.SMEMO;

                data.SLASTTIME = DateTime.Now;
                data.SLASTUSER = LoginUser.User.SLOGINNAME;
            }

            int result = db.SaveChanges();

            return GetList();
        }
        /// <summary>
        /// 根据pk删除
        /// </summary>
        /// <param name="PK"></param>
        /// <returns></returns>
        public List<KR_UPPER> Delete(Guid PK)
        {
            // Single throws when no row has this PK, so deleting an unknown PK fails instead of
            // returning the list. A row that is already deleted is matched too.
            KR_UPPER model = db.KR_UPPER.Single(row => row.PK == PK);


            model.DR = true;
            model.SLASTTIME = DateTime.Now;
            model.SLASTUSER = LoginUser.User.SLOGINNAME;
            int resunt = db.SaveChanges();

            return GetList();
        }
    }
}
