// Stand-in for the Funq dependency injection container (not served by NuGet):
// registrations by type and name, factories, lazy resolution and reuse scopes.
using System;
using System.Collections.Generic;

namespace Funq
{
    public enum ReuseScope
    {
        /// <summary>
        /// This stub has no child containers, so Hierarchy keeps one instance in this container
        /// just as Container does. In Funq a Hierarchy instance is also shared with the container's
        /// children.
        /// </summary>
        Hierarchy,
        Container,
        None,
        Default = Container
    }

    public interface IReusedOwned
    {
        void ReusedWithin(ReuseScope scope);
    }

    public class ResolutionException : Exception
    {
        public ResolutionException(Type type, string name)
            : base("Required dependency of type " + type.FullName + (name == null ? "" : " named '" + name + "'") + " could not be resolved.")
        {
        }
    }

    public class Container
    {
        private readonly Dictionary<Tuple<Type, string>, Registration> registrations = new Dictionary<Tuple<Type, string>, Registration>();

        private class Registration : IReusedOwned
        {
            public Func<Container, object> Factory;
            public ReuseScope Scope = ReuseScope.Default;
            public bool HasInstance;
            public object Instance;

            public void ReusedWithin(ReuseScope scope)
            {
                Scope = scope;
            }
        }

        public IReusedOwned Register<TService>(Func<Container, TService> factory)
        {
            return Register(null, factory);
        }

        public IReusedOwned Register<TService>(string name, Func<Container, TService> factory)
        {
            var registration = new Registration { Factory = c => factory(c) };
            lock (registrations)
                registrations[Tuple.Create(typeof(TService), name)] = registration;
            return registration;
        }

        public void Register<TService>(TService instance)
        {
            Register(null, instance);
        }

        public void Register<TService>(string name, TService instance)
        {
            Register<TService>(name, c => instance);
        }

        public TService Resolve<TService>()
        {
            return ResolveNamed<TService>(null);
        }

        public TService ResolveNamed<TService>(string name)
        {
            Registration registration;
            lock (registrations)
            {
                if (!registrations.TryGetValue(Tuple.Create(typeof(TService), name), out registration))
                    throw new ResolutionException(typeof(TService), name);
            }

            if (registration.Scope == ReuseScope.None)
                return (TService)registration.Factory(this);

            lock (registration)
            {
                if (!registration.HasInstance)
                {
                    registration.Instance = registration.Factory(this);
                    registration.HasInstance = true;
                }
                return (TService)registration.Instance;
            }
        }

        public Func<TService> LazyResolve<TService>()
        {
            return () => Resolve<TService>();
        }
    }
}
