/*
 * Adds a settable integer, DelayMS, to Device; the constructor adds no setup of its own.
 */
using Ixvino.IMR.Protocol;

namespace Ixvino.IMR.Protocol
{
	public class ThicknessGaugeDevice : Device
	{
		public int DelayMS { get; set; }

		public ThicknessGaugeDevice() {
		}
	}
}
