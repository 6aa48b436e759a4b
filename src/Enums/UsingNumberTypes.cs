/*
 * Bit flags, so phone kinds combine: for example, Mobile | Other is 0x5.
 */
using System;

namespace Talneren.Sender.BpmSmsIntegration.Enums
{
	[Flags]
	public enum UsingNumberTypes
	{
		Mobile = 0x1,
		Business = 0x2,
		Other = 0x4
	}
}
