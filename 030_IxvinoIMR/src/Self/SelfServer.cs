using System.Net.Sockets;
using System.Threading;
using System.Dynamic;

using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;

using Ixvino.IMR.Model;
using System.ComponentModel;

namespace Ixvino.IMR.Self
{
    public class SelfServer
    {
        private Core.Server coreserver;
        private int selfport;

        private UdpClient udpclient;
        private BackgroundWorker cancelworker;

        private AutoResetEvent resetevent;

        private UdpClient sendclient = new UdpClient();

        public SelfServer(Core.Server coreserver)
        {

            this.coreserver = coreserver;
        }


        public void Start(int nport)
        {
        }

        public void Stop()
        {
            resetevent.Set();
        }

    }


}
