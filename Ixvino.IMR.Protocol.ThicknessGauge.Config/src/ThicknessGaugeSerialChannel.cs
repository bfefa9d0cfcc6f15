/*
 * Subclasses SerialChannel without new members; its empty constructor adds no setup.
 */
namespace Ixvino.IMR.Protocol
{
	public class ThicknessGaugeSerialChannel : SerialChannel
	{
		public ThicknessGaugeSerialChannel() {
		}
	}
}
