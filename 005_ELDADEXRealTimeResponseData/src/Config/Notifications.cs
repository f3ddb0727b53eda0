/*
 * Combinable recipients of a notification; notifying both gives 3.
 */
using System;

namespace ELDADEXRealTimeResponseData.Config
{
	[Flags]
	public enum Notifications
	{
		NotifyRecipient = 1,
		NotifyAdministrator = 2
	}
}
