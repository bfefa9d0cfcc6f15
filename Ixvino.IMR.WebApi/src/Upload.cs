/*
 * Returns a fixed message object for any upload without reading the streams or type.
 */
using System.IO;

namespace Ixvino.IMR.WebApi
{
    internal class Upload : BaseApi
    {
        public object UploadFiles(Stream[] files, string type)
        {
            return new { message = "还没实现" };
        }
    }
}
