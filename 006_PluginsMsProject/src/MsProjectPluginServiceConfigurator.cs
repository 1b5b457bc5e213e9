/*
 * Registers MsProjectRetriever as a singleton IDocumentRetreiver in the host's service collection,
 * so one retriever instance is shared.
 */
using Microsoft.Extensions.DependencyInjection;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime;

namespace Plugins.MsProject
{
	public class MsProjectPluginServiceConfigurator : IServiceConfigurator
	{
		public void ConfigureServices(IServiceCollection services)
		{
			services.AddSingleton<IDocumentRetreiver, MsProjectRetriever>();
		}
	}
}
