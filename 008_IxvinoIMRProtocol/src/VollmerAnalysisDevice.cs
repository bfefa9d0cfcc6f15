using Ixvino.IMR.Protocol.Convention;
using Ixvino.IMR.Protocol.Convention.Extensions;

namespace Ixvino.IMR.Protocol
{
    public class VollmerAnalysisDevice : Device
    {
        public int DelayMS { get; set; }


    }
}
