/*
 * Handles buying and extending licences for upper-machine models. BuyUpper, open only to developer
 * or administrator users, finds the next serial number from the highest stored unit code. It then
 * adds buycount new unactivated units, each with a unique activation code and an encoded expiry,
 * and saves them all in one SaveChanges call. DelayUpper decodes a unit's stored core info, laid
 * out as "cpu#bios#expiry". It can replace the cpu or bios part, pushes the expiry back, gives the
 * unit a new activation code and saves it.
 */
using Ixvino.IMR.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixvino.IMR.WebApi
{
    public class BuyItem : BaseApi
    {
        /// <summary>
        /// 获取上位机型号
        /// </summary>
        /// <returns></returns>
        public List<KR_UPPER> GetUpperList()
        {
            List<KR_UPPER> retvalue = db.KR_UPPER.Where(row => !row.DR && row.BISVALID).OrderBy(row => row.SSORT).ToList();
            return retvalue;
        }
        /// <summary>
        /// 用户购买并赠送上位机
        /// </summary>
        /// <param name="PK_UPPER"></param>
        /// <param name="buycount"></param>
        /// <param name="termdays"></param>
        /// <param name="servercode"></param>
        /// <returns></returns>
        public int BuyUpper(Guid PK_UPPER, int buycount, int termdays = 30, string servercode = "S0")
        {
            // LoginUser is whatever was last set on the base class; if none was set, reading User
            // here throws.
            if (LoginUser.User.STYPE != KR_USER_STYPE.developer && LoginUser.User.STYPE != KR_USER_STYPE.administrator)
            {
                throw new Exception(string.Format("当前用户 {0} 没有该权限！", LoginUser.User.SLOGINNAME));
            }
            // "S0" becomes "S0-" and the empty string becomes no prefix, so the server part is
            // left out of the code.
            servercode = servercode.Length > 0 ? servercode + "-" : "";
            // Single throws if no model has this key.
            KR_UPPER buyitem = db.KR_UPPER.Where(row => row.PK == PK_UPPER).Single();
            //新购客户端逻辑
            var supperalready = db.KR_UPPER_ENTITY.Where(row => row.PK_UPPER == PK_UPPER && !row.DR).Max(row => row.SUPPERCODE);
            if (supperalready == null) supperalready = "";
            var supperitems = supperalready.Split('-');
            // Codes look like "AB3-S0-30007": the last segment after a '-' is "30007", and
            // dropping its first character leaves "0007", so the next serial is 8.
            var supper = supperitems[supperitems.Length - 1].Length > 0 ? supperitems[supperitems.Length - 1].Remove(0, 1) : "";
            int serivalnumber;
            // If parsing fails, as with the empty string when no units exist yet, numbering starts
            // at 1.
            bool rett = int.TryParse(supper, out serivalnumber);
            if (rett)
                serivalnumber++;
            else
                serivalnumber = 1;
            string preservalnumber = buyitem.SUPPERCODE;

            int buynumber = 0;
            // A buycount of zero or less adds nothing, and SaveChanges then reports 0.
            for (int i = 0; i < buycount; i++)
            {
                KR_UPPER_ENTITY upperentity = new KR_UPPER_ENTITY()
                {
                    DBUYTIME = DateTime.Now,
                    NPRICE = buyitem.NPRICE,
                    PK_COMPANY = LoginUser.Company == null ? Guid.Empty : LoginUser.Company.PK,
                    PK_UPPER = PK_UPPER,
                    SINPUTTIME = DateTime.Now,
                    SINPUTUSER = LoginUser.User.SLOGINNAME,
                    SUPPERMODEL = buyitem.SUPPERMODEL,
                    SUPPERSTATUS = KR_UPPER_ENTITY_STATUS.Unactivated,
                    SCOREINFO = EncryptHelper.EncodeCoreInfo("##" + DateTime.Now.AddDays(termdays).Date.ToString()),
                    SUPPERCODE = string.Format("{0}-{1}{2}{3}", preservalnumber, servercode, preservalnumber[preservalnumber.Length - 1], serivalnumber.ToString().PadLeft(4, '0')),
                    SVERSION = "0.0.0",
                };
                string actcode = EncryptHelper.CreatActivationCode();
                // A new code is drawn until no stored unit has it.
                while (db.KR_UPPER_ENTITY.Any(row => row.SACTIVATIONCODE == actcode))
                {
                    actcode = EncryptHelper.CreatActivationCode();
                }
                upperentity.SACTIVATIONCODE = actcode;
                db.KR_UPPER_ENTITY.Add(upperentity);
                // Raising the serial after each unit gives the batch consecutive numbers.
                serivalnumber++;
            }
            // The method returns the count that SaveChanges reports.
            buynumber = db.SaveChanges();
            return buynumber;
        }
        /// <summary>
        /// 延期上位机
        /// </summary>
        /// <param name="pk_upper_entity"></param>
        /// <param name="cpuinfo">传入""表示仍然使用原来的cpu信息注册码</param>
        /// <param name="biossinfo">传入""表示仍然使用原来的bioss信息注册码</param>
        /// <param name="termdays"></param>
        /// <returns></returns>
        public KR_UPPER_ENTITY DelayUpper(Guid pk_upper_entity, string cpuinfo = "", string biossinfo = "", int termdays = 30)
        {
            if (LoginUser.User.STYPE != KR_USER_STYPE.developer && LoginUser.User.STYPE != KR_USER_STYPE.administrator)
            {
                throw new Exception(string.Format("当前用户 {0} 没有该权限！", LoginUser.User.SLOGINNAME));
            }
            // Single throws if no undeleted unit has this key.
            KR_UPPER_ENTITY modelupdate = db.KR_UPPER_ENTITY.Where(row => row.PK == pk_upper_entity && !row.DR).Single();
            var reledate = DateTime.Now;
            if (modelupdate != null)
            {
                // The status is set to Activated whatever it was before.
                modelupdate.SUPPERSTATUS = KR_UPPER_ENTITY_STATUS.Activated;
                // A new unit's info "##D" splits into ["", "", "D"], which gives empty cpu and
                // bios parts and expiry D.
                string[] tempinfos = EncryptHelper.DecodeCoreInfo(modelupdate.SCOREINFO).Split('#');

                string keinfo = "";
                List<string> coreinfos = new List<string>();
                if (string.IsNullOrEmpty(cpuinfo))
                {
                    // The stored cpu part is kept only when the split gave at least two parts.
                    if (tempinfos.Length > 1)
                    {
                        coreinfos.Add(tempinfos[0]);
                    }
                    else
                    {
                        coreinfos.Add("");
                    }
                }
                else
                {
                    coreinfos.Add(cpuinfo);
                }
                if (string.IsNullOrEmpty(biossinfo))
                {
                    // The stored bios part is kept only when the split gave at least three parts.
                    if (tempinfos.Length > 2)
                    {
                        coreinfos.Add(tempinfos[1]);
                    }
                    else
                    {
                        coreinfos.Add("");
                    }
                }
                else
                {
                    coreinfos.Add(biossinfo);
                }
                // Only an exact three-part split gives an old expiry; otherwise the base stays
                // today. If TryParse fails, it sets reledate to DateTime.MinValue.
                if (tempinfos.Length == 3)
                {
                    DateTime.TryParse(tempinfos[2], out reledate);
                }
                // The new expiry is the old expiry plus termdays, with the time dropped, so a
                // stored D and 30 days give D+30 no matter what today's date is.
                keinfo = coreinfos[0] + "#" + coreinfos[1] + "#" + reledate.AddDays(termdays).Date.ToString();
                string actcode = EncryptHelper.CreatActivationCode();
                while (db.KR_UPPER_ENTITY.Any(row => row.SACTIVATIONCODE == actcode))
                {
                    actcode = EncryptHelper.CreatActivationCode();
                }
                // Each extension changes the activation code.
                modelupdate.SACTIVATIONCODE = actcode;
                modelupdate.SCOREINFO = EncryptHelper.EncodeCoreInfo(keinfo);
                modelupdate.SLASTTIME = DateTime.Now;
                modelupdate.SLASTUSER = LoginUser.User.SLOGINNAME;
                // If no rows were saved, the method throws instead of returning the entity.
                if (db.SaveChanges() > 0)
                {
                    return modelupdate;
                }
                else
                {
                    throw new Exception(string.Format("调整上位机到期时间错误，上位机实体PK={0}", pk_upper_entity));
                }
            }
            else
            {
                throw new Exception(string.Format("未找到对应上位机实体信息，上位机实体PK={0}", pk_upper_entity));
            }
        }
    }
}
