/*
 * Six ordered levels, ExtraLow through Provable, valued 0 to 5 by default.
 */
using System;

namespace Mono.Math.Prime
{
	public enum ConfidenceFactor
	{
		ExtraLow, Low, Medium, High, ExtraHigh, Provable
	}

}
