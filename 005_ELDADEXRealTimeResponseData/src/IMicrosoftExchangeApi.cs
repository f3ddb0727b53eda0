/*
 * Exchange client contract that reports connection state, processes a job's messages into a
 * ResultSet, and sends mail to one or several addresses.
 */
using QuavaNia;
using System.Threading.Tasks;

namespace ELDADEXRealTimeResponseData
{
	public interface IMicrosoftExchangeApi
	{
		bool ConnectionEstablished { get; }
		Task<ResultSet> ProcessMessagesAsync(ELDADEXJob jobData);

		Task<bool> SendMailAsync(string address, string subject, string body);

		Task<bool> SendMailAsync(string[] addresses, string subject, string body);
	}
}
