/*
 * Combinable message flags, for example SetJunkFlag | SetReadFlag gives 3.
 */
using System;

namespace ELDADEXRealTimeResponseData.Config
{
	[Flags]
	public enum MailFlags
	{
		SetJunkFlag = 1,
		SetReadFlag = 2
	}
}
