/*
 * Server is the base address PaymentClient's RestClient is built from; routes are appended to it.
 */
namespace Clients.Dejavoo.Models.Configs
{
	public class DejavooClientConfig
	{
		public string Server { get; set; }
	}
}
