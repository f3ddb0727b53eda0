/*
 * Two proxy kinds numbered 1 and 2; zero names neither.
 */
namespace ELDADEXRealTimeResponseData.Config
{
	public enum ProxyType
	{
		DravotecProxy = 1,
		MicrosoftProxy = 2
	}
}
