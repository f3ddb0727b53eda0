/*
 * Delivery modes: one mail per event, or a digest numbered 2.
 */
namespace ELDADEXRealTimeResponseData.Config
{
	public enum NotificationTypes
	{
		SingleMailForEveryEvent = 1,
		DailyDigest
	}
}
