/*
 * Selects the Exchange generation to connect to, numbered 0 to 5 from 2007 SP1 upward, with
 * Microsoft 365 Exchange Online as 6.
 */
using System.ComponentModel;

namespace ELDADEXRealTimeResponseData.Config
{
	public enum ExchangeVersion
	{
		[Description("Microsoft Exchange 2007, Service Pack 1")]
		Exchange2007_SP1 = 0,

		[Description("Microsoft Exchange 2010")]
		Exchange2010 = 1,

		[Description("Microsoft Exchange 2010, Service Pack 1")]
		Exchange2010_SP1 = 2,

		[Description("Microsoft Exchange 2010, Service Pack 2")]
		Exchange2010_SP2 = 3,

		[Description("Microsoft Exchange 2013")]
		Exchange2013 = 4,

		[Description("Microsoft Exchange 2013, Service Pack 1 or higher")]
		Exchange2013_SP1 = 5,

		/// <summary>
		/// This member's name refers to the Graph API rather than to a server release.
		/// </summary>
		[Description("Microsoft 365 Exchange Online")]
		GraphApi = 6,
	}
}
