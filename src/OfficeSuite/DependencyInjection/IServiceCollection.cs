/*
 * Contracts for registering one singleton factory per type and resolving a service by type.
 */
using System;

namespace OfficeSuite.DependencyInjection
{
    public interface IServiceCollection
    {
        void AddSingleton<TService>(Func<IServiceProvider, TService> factory);
    }

    public interface IServiceProvider
    {
        TService GetService<TService>();
    }
}
