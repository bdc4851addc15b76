/*
 * Registers one shared cross-process broadcaster in the container. It is exposed both as a sender
 * and as a receiver interface.
 */
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Windows.Threading;
using OfficeSuite.DependencyInjection;
using OfficeSuite.Windows;

namespace OfficeSuite.Windows
{
    public static class RegistrationExtensions
    {
        public static OfficeSuite.DependencyInjection.IServiceCollection RegisterCrossProcessDataBroadcasterDependencies(
           this OfficeSuite.DependencyInjection.IServiceCollection services)
        {
            // The broadcaster gets a fixed name, the logger and the IProcessRegistry from the
            // provider. Both interface registrations below resolve this same singleton, so sending
            // and receiving use one instance.
            services.AddSingleton<CrossProcessDataBroadcaster>(provider =>
               new CrossProcessDataBroadcaster("CrossProcessDataBroadcaster",
                   provider.GetService<ILogger>(), provider.GetService<IProcessRegistry>()));

            services.AddSingleton<ICrossProcessDataBroadcaster>(provider =>
               provider.GetService<CrossProcessDataBroadcaster>());

            services.AddSingleton<ICrossProcessDataReceiver>(provider =>
               provider.GetService<CrossProcessDataBroadcaster>());

            return services;
        }
    }
}
