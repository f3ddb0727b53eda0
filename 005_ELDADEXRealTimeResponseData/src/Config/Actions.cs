/*
 * Lists the responses that can be applied to a matched message: delete it, or move it to a
 * well-known Exchange folder, a subfolder of one, or a named folder, in the recipient's or the
 * administrator's mailbox.
 */
using System.ComponentModel;

namespace ELDADEXRealTimeResponseData.Config
{
	public enum Actions
	{
		[Description("Delete the message")]
		Delete = 1,

		[Description("Move the message to the recipient's Exchange folder")]
		MoveToWellKnownFolder = 2,

		[Description("Move the message to the recipient's Exchange folder and a specified subfolder")]
		MoveToWellKnownFolderSubfolder = 3,

		[Description("Move the message to the recipient's specified folder")]
		MoveToFolder = 4,

		/// <summary>
		/// Values 5 to 7 mirror 2 to 4 but target the administrator's mailbox, and since numbering
		/// starts at 1, a zero value names no action.
		/// </summary>
		[Description("Move the message to the administrator's Exchange folder")]
		MoveToWellKnownAdminFolder = 5,

		[Description("Move the message to the administrator's Exchange folder and a specified subfolder")]
		MoveToWellKnownAdminFolderSubfolder = 6,

		[Description("Move the message to the administrator's specified folder")]
		MoveToAdminFolder = 7,

	}
}
