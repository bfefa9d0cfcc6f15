
/*
 * Extends the base Device configuration with one settable integer delay value, named in
 * milliseconds.
 */
namespace Ixvino.IMR.Protocol
{
    public class VollmerAnalysisDevice : Device
    {
        public int DelayMS { get; set; }


    }
}
