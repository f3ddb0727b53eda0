/*
 * Proxy modes sharing values with LimitedProxyUsage, where only value 1 reuses the SIEM
 * connection's proxy settings.
 */
using System.ComponentModel;

namespace ELDADEXRealTimeResponseData.Config
{
	public enum ProxyUsage
	{
		[Description("No proxy server usage")]
		NoProxy = 0,

		[Description("Use same proxy settings as for SIEM connection")]
		UseTheOtherProxySettings = 1,

		[Description("Manual proxy server settings")]
		ManualProxySettings = 2
	}
}
