using System.Net;

using Ixvino.IMR.Model;
using Ixvino.IMR.Socket;

namespace Ixvino.IMR.WebApi
{
    public class RedisHelper
    {
        public static bool GetIP(string key,out IPEndPoint ip)
        {
            ip = new IPEndPoint(IPAddress.Parse("127.0.0.1"),80);
            return false;
        }
    }
}
