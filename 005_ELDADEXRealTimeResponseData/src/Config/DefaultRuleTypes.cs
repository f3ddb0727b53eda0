/*
 * Two default rule kinds, numbered from 1; DeleteMessages implicitly takes 2.
 */
namespace ELDADEXRealTimeResponseData.Config
{
	public enum DefaultRuleTypes
	{
		MoveMessagesToRecipientsJunkFolder = 1,
		DeleteMessages
	}
}
