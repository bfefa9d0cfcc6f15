/*
 * Looks up this machine's upper entity row in the local database by the configured key and uses it
 * to fill the version fields of the shared status message and to run hardware verification.
 */
using System;
using System.Linq;
using Ixvino.IMR.Model;
using Ixvino.IMR.WebApi;

namespace Ixvino.IMR.Upper
{
    /// <summary>
    /// 上位机版本与硬件验证
    /// </summary>
    public static class Version
    {
        /// <summary>
        /// 本机的KR_UPPER_ENTITY（PK = RuntimeGUID），没有则为null
        /// </summary>
        private static KR_UPPER_ENTITY GetUpperEntity()
        {
            // Each call opens its own context, and a failure is logged and treated as no row.
            try
            {
                using (var db = new UpperDbContext(HeartbeatService.dbfilepath))
                    return db.KR_UPPER_ENTITY.FirstOrDefault(row => row.PK == HeartbeatService.pkupperentity);
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex, "读取上位机实体异常");
                return null;
            }
        }

        /// <summary>
        /// 读取版本号 a.b.c
        /// </summary>
        public static void Read()
        {
            var svsons = GetUpperEntity()?.SVERSION?.Split('.');
            // Only exactly three integer parts are accepted; for example, "2.5.13" gives firmware
            // 2, main 5 and sub 13. Values such as "2.5" or "2.x.1", or a missing row, leave the
            // previous values in place.
            if (svsons != null && svsons.Length == 3 && int.TryParse(svsons[0], out int vs1) && int.TryParse(svsons[1], out int vs2) && int.TryParse(svsons[2], out int vs3))
            {
                UpperStatusMessage.Instance.FirmwareVersion = vs1;
                UpperStatusMessage.Instance.MainVersion = vs2;
                UpperStatusMessage.Instance.SubVersion = vs3;
            }
        }

        /// <summary>
        /// 硬件验证
        /// </summary>
        public static bool Verification()
        {
            // The entity passed on may be null when no row exists or reading failed.
            return Login.Verification(GetUpperEntity());
        }
    }
}
