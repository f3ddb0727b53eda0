/*
 * Proxy choices without the reuse option; values match ProxyUsage, skipping 1.
 */
using System.ComponentModel;

namespace ELDADEXRealTimeResponseData.Config
{
	public enum LimitedProxyUsage
	{
		[Description("No proxy server usage")]
		NoProxy = 0,

		[Description("Manual proxy server settings")]
		ManualProxySettings = 2
	}
}
