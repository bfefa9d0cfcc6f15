/*
 * Pairs a variable code with a quality string; the only constructor requires both.
 */
namespace Ixvino.IMR.Model.Message
{
     public class VarialbeQuality
    {
        
        public string VariableCode { get; set; }
        public string Quality { get; set; }

        public VarialbeQuality(string code,string quality)
        {
            VariableCode = code;
            Quality = quality;
        }

    }
}
