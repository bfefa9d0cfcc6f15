/*
 * Extends Channel with a remote machine name and integer read and write timeouts.
 */
namespace Ixvino.IMR.Protocol
{
    public class OpcUaEthernetChannel : Channel
    {
        public string RemoteMachineName { get; set; }
        public int NReadTimeOut { get; set; }
        public int NWriteTimeOut { get; set; }
    }
}
