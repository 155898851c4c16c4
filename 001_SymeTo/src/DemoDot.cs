/*
 * Pairs one pen dot with a timestamp; recognition reads the dot's X and Y.
 */
using BribeDor.Public.EvtStruct;

namespace SymeTo
{
	public class DemoDot
	{
		public AFEDot_ mAFEDot;
		public ulong timestamp;
	}
}
