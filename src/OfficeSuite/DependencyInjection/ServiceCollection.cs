using System;
using System.Collections.Generic;

namespace OfficeSuite.DependencyInjection
{
    /// <summary>
    /// Each singleton is made by its factory on the first GetService, and that same instance is
    /// returned after; an unregistered type gives default.
    /// </summary>
    public sealed class ServiceCollection : IServiceCollection, IServiceProvider
    {
        private readonly Dictionary<Type, Func<IServiceProvider, object>> factories = new Dictionary<Type, Func<IServiceProvider, object>>();
        private readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public void AddSingleton<TService>(Func<IServiceProvider, TService> factory)
        {
            lock (factories)
            {
                factories[typeof(TService)] = provider => factory(provider);
            }
        }

        public TService GetService<TService>()
        {
            // The lock is reentrant, so a factory may resolve its own dependencies.
            lock (factories)
            {
                if (!instances.TryGetValue(typeof(TService), out var instance))
                {
                    if (!factories.TryGetValue(typeof(TService), out var factory))
                    {
                        return default;
                    }
                    instance = factory(this);
                    instances.Add(typeof(TService), instance);
                }
                return (TService)instance;
            }
        }
    }
}
