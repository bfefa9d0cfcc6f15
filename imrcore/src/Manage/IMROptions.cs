/*
 * Plain settings holder; every property is settable, and only SessionTimeout starts with a value.
 */
namespace Ixvino.IMR.Manage
{
    public class IMROptions
    {
        public IMROptions()
        {

        }
        public string  AssemblyPath { get; set; }
        public string SkyDrivepath { get; set; }
        public int SessionTimeout { get; set; }=10;  //分钟
        public string WebHostIP { get; set; }//Web Host IP
    }
}
