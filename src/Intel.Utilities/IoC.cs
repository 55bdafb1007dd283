/*
 * Static facade over a single lazily created Unity container. Every Resolve, RegisterType,
 * RegisterSingleton and RegisterInstance call goes through Instance(), which builds a
 * UnityContainer on first use and returns that same one afterwards. Registrations must therefore
 * happen before the matching Resolve calls against the same container. CleanUp disposes the
 * current container and Clear simply forgets it; in both cases the next call starts from an empty
 * container with none of the earlier registrations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity;
using Unity.Lifetime;
using System.Diagnostics.CodeAnalysis;

namespace Intel.Utilities
{
    /// <summary>
    /// Base Inversion of Control class that wraps the Unity framework
    /// </summary>
    public static class IoC
    {
        /// <summary>
        /// Null until the first call through Instance(), and null again after CleanUp or Clear.
        /// </summary>
        private static IUnityContainer container = null;
        
        #region "Resolve functions"
        /// <summary>
        /// Resolves through the current container, so the result depends on the registrations made
        /// to it so far.
        /// </summary>
        public static T Resolve<T>()
        {
            return Instance().Resolve<T>();
        }

        public static T Resolve<T>(string name)
        {
            return Instance().Resolve<T>(name);
        }

        public static object Resolve(Type t)
        {
            return Instance().Resolve(t);
        }

        public static object Resolve(Type t, string name)
        {
            return Instance().Resolve(t, name);
        }

        /// <summary>
        /// Delegates straight to Unity's ResolveAll, so the result reflects registrations in the
        /// current container only.
        /// </summary>
        public static IEnumerable<T> ResolveAll<T>()
        {
            return Instance().ResolveAll<T>();
        }

        public static IEnumerable<object> ResolveAll(Type t)
        {
            return Instance().ResolveAll(t);
        }
        #endregion

        #region "Register Functions"
        public static void RegisterType<TFrom, TTo>()
            where TTo : TFrom
        {
            Instance().RegisterType<TFrom, TTo>();
        }

        /// <summary>
        /// Registers T under the given lifetime manager, with no mapping to another type.
        /// </summary>
        public static void RegisterType<T>(ITypeLifetimeManager lifetimeManager)
        {
            Instance().RegisterType<T>(lifetimeManager);
        }

        public static void RegisterType<TFrom, TTo>(ITypeLifetimeManager lifetimeManager)
            where TTo : TFrom
        {
            Instance().RegisterType<TFrom, TTo>(lifetimeManager);
        }

        /// <summary>
        /// Named registration: a later Resolve with the same name picks this mapping, which is kept
        /// apart from the unnamed one.
        /// </summary>
        public static void RegisterType<TFrom, TTo>(string name)
            where TTo : TFrom
        {
            Instance().RegisterType<TFrom, TTo>(name);
        }

        public static void RegisterType<T>(string name, ITypeLifetimeManager lifetimeManager)
        {
            Instance().RegisterType<T>(name, lifetimeManager);
        }

        public static void RegisterType<TFrom, TTo>(string name,
            ITypeLifetimeManager lifetimeManager)
            where TTo : TFrom
        {
            Instance().RegisterType<TFrom, TTo>(name, lifetimeManager);
        }

        public static void RegisterType(Type t, ITypeLifetimeManager lifetimeManager)
        {
            Instance().RegisterType(t, lifetimeManager);
        }

        public static void RegisterType(Type interfaceType, Type classType)
        {
            Instance().RegisterType(interfaceType, classType);
        }

        public static void RegisterType(Type from, Type to, ITypeLifetimeManager lifetimeManager)
        {
            Instance().RegisterType(from, to, lifetimeManager);

        }

        public static void RegisterType(Type from, Type to, string name)
        {
            Instance().RegisterType(from, to, name);
        }

        public static void RegisterType(Type from, Type to, string name,
            ITypeLifetimeManager lifetimeManager)
        {
            Instance().RegisterType(from, to, name, lifetimeManager);
        }

        /// <summary>
        /// ContainerControlledLifetimeManager makes the container hand out one shared TTo instance
        /// for this registration until the container is disposed, and the container takes ownership
        /// of the manager passed in.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public static void RegisterSingleton<TFrom, TTo>()
            where TTo : TFrom
        {
            Instance().RegisterType<TFrom, TTo>(new ContainerControlledLifetimeManager());
        }

        /// <summary>
        /// Same as the unnamed version, except that the shared instance belongs to the named
        /// registration only.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public static void RegisterSingleton<TFrom, TTo>(string name)
            where TTo : TFrom
        {
            Instance().RegisterType<TFrom, TTo>(name, new ContainerControlledLifetimeManager());
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public static void RegisterSingleton(Type interfaceType, Type classType)
        {
            Instance().RegisterType(interfaceType, classType, new ContainerControlledLifetimeManager());
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public static void RegisterSingleton(Type from, Type to, string name)
        {
            Instance().RegisterType(from, to, name, new ContainerControlledLifetimeManager());
        }
        #endregion

        #region "Register Instance Functions"
        /// <summary>
        /// Registers an existing object, so resolving interfaceType returns that same object
        /// instead of building a new one.
        /// </summary>
        public static void RegisterInstance(Type interfaceType, Object instance)
        {
            Instance().RegisterInstance(interfaceType, instance);
        }

        public static void RegisterInstance<TInterface>(TInterface instance)
        {
            Instance().RegisterInstance<TInterface>(instance);
        }

        public static void RegisterInstance<TInterface>(string name, TInterface instance)
        {
            Instance().RegisterInstance<TInterface>(name, instance);
        }

        public static void RegisterInstance<TInterface>(TInterface instance, IInstanceLifetimeManager lifetimeManager)
        {
            Instance().RegisterInstance<TInterface>(instance, lifetimeManager);
        }

        public static void RegisterInstance<TInterface>(string name, TInterface instance,
            IInstanceLifetimeManager lifetimeManager)
        {
            Instance().RegisterInstance<TInterface>(name, instance, lifetimeManager);
        }

        public static void RegisterInstance(Type t, object instance, IInstanceLifetimeManager lifetimeManager)
        {
            Instance().RegisterInstance(t, instance, lifetimeManager);
        }

        public static void RegisterInstance(Type t, string name, object instance)
        {
            Instance().RegisterInstance(t, name, instance);
        }

        public static void RegisterInstance(Type t, string name, object instance, IInstanceLifetimeManager lifetime)
        {
            Instance().RegisterInstance(t, name, instance, lifetime);
        }
        #endregion

        /// <summary>
        /// Calling Instance() first means a container is created even if none exists, so there is
        /// always one to dispose. The field is cleared before Dispose, so later calls build a fresh
        /// container instead of reaching the disposed one.
        /// </summary>
        public static void CleanUp()
        {
            IUnityContainer tmp = Instance();
            container = null;
            IDisposable id = tmp as IDisposable;
            if ( id != null )
                id.Dispose();
        }

        /// <summary>
        /// Creates the container on the first call and returns the stored one on later calls.
        /// </summary>
        private static IUnityContainer Instance()
        {
            if (container == null)
            {
                container = new UnityContainer();
            }
            return container;
        }

        /// <summary>
        /// Not needed but uses for unit testing purposes
        /// </summary>
        public static void Clear()
        {
            // Drops the reference without disposing the container, unlike CleanUp; the next call
            // creates a new, empty container.
            container = null;
        }
    }
}
