/*
 * Only three well-known folders can be chosen, with explicit, non-contiguous values 2, 3 and 13.
 */
using System.ComponentModel;

namespace ELDADEXRealTimeResponseData.Config
{
	public enum ExchangeWellKnownFolderName
	{
		[Description("Exchange folder: Deleted Items")]
		DeletedItems = 2,

		[Description("Exchange folder: Drafts")]
		Drafts = 3,

		[Description("Exchange folder: Junk E-mail")]
		JunkEmail = 13
	}
}
