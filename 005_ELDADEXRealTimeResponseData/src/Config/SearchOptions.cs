/*
 * Mailbox search scope: every folder, which is the zero default, or only the inbox and its
 * subfolders.
 */
using System.ComponentModel;

namespace ELDADEXRealTimeResponseData.Config
{
	public enum SearchOptions
	{
		[Description("Browse always all folders, including and sub-folders of the recipients mailbox")]
		BrowseAllFolders = 0,

		[Description("Browse recipients inbox including the sub-folders below inbox")]
		BrowseInboxOnly = 1,
	}
}
