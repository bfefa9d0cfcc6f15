/*
 * Adds a namespace string and an integer delay to Device settings.
 */
namespace Ixvino.IMR.Protocol
{
    public class OpcUaDevice : Device
    {
        public string UsedNamespace { get; set; }
        public int DelayMS { get; set; }
    }
}
