// Plain stand-in for the host application's plug-in API: plug-in attribute, context, service
// registry, object builder and service locator. Not the host's own code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.ObjectBuilding;

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }

    public interface IServiceRegistry
    {
        void RegisterInstance<T>(T instance);

        /// <summary>Builds T (or takes the one already built) and registers it.</summary>
        void RegisterInstance<T>();
    }

    /// <summary>Names the plug-in that registers a timeline type.</summary>
    public class PluginSpec
    {
        public string Name { get; }

        public PluginSpec(string name) => Name = name;
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext
    {
        /// <summary>Folder the plug-in's assembly was loaded from.</summary>
        public string AssemblyDir { get; }

        /// <summary>Folder for the plug-in's own data.</summary>
        public string ContentDir { get; }

        public PluginSpec Spec { get; }

        public PluginContext(PluginSpec spec, string assemblyDir, string contentDir)
        {
            Spec = spec;
            AssemblyDir = assemblyDir;
            ContentDir = contentDir;
        }
    }
}

namespace Finkit.ManicTime.Shared.Ioc
{
    public interface IServiceLocator
    {
        T GetInstance<T>();
    }
}

namespace Finkit.ManicTime.Shared.ObjectBuilding
{
    public interface IObjectBuilder
    {
        T Build<T>();
    }

    /// <summary>
    /// Builds classes through their widest public constructor, each parameter taken from the
    /// registered instances or built the same way; a constructor that asks for plain values
    /// (numbers, strings, arrays) that are not registered comes after those that do not. One
    /// instance per type: whatever is built is kept, so a later Build or RegisterInstance of that
    /// type meets the same object. GetInstance of a type not registered builds a new one each time.
    /// A type registered more than once resolves to its last instance; the host reads all of them.
    /// </summary>
    public class ObjectBuilder : IObjectBuilder, IServiceLocator, Finkit.ManicTime.Shared.Plugins.IServiceRegistry
    {
        private readonly Dictionary<Type, List<object>> _instances = new Dictionary<Type, List<object>>();
        private readonly object _lock = new object();

        public ObjectBuilder()
        {
            RegisterInstance<IObjectBuilder>(this);
            RegisterInstance<IServiceLocator>(this);
            RegisterInstance<Finkit.ManicTime.Shared.Plugins.IServiceRegistry>(this);
        }

        public T Build<T>() => (T)Build(typeof(T));

        /// <summary>The registered T, else a new T built from the services; the new one is not kept.</summary>
        public T GetInstance<T>()
        {
            lock (_lock)
                return _instances.TryGetValue(typeof(T), out var existing) ? (T)existing[existing.Count - 1] : (T)Construct(typeof(T));
        }

        public void RegisterInstance<T>(T instance) => Register(typeof(T), instance);

        public void RegisterInstance<T>() => RegisterInstance(Build<T>());

        /// <summary>Every instance registered for T, in the order they were registered.</summary>
        public IReadOnlyList<T> GetAllInstances<T>()
        {
            lock (_lock)
                return _instances.TryGetValue(typeof(T), out var list) ? list.Cast<T>().ToList() : new List<T>();
        }

        /// <summary>The registered types, for the host's own listing.</summary>
        public IReadOnlyList<Type> RegisteredTypes
        {
            get { lock (_lock) return _instances.Keys.ToList(); }
        }

        private void Register(Type type, object instance)
        {
            lock (_lock)
            {
                if (!_instances.TryGetValue(type, out var list))
                    _instances[type] = list = new List<object>();
                list.Remove(instance);
                list.Add(instance);
            }
        }

        /// <summary>A parameter type the builder can supply: registered, or a class that is not a plain value.</summary>
        private bool IsService(Type type)
            => _instances.ContainsKey(type) || (type.IsClass && type != typeof(string) && !type.IsArray);

        public object Build(Type type)
        {
            lock (_lock)
            {
                if (_instances.TryGetValue(type, out var existing))
                    return existing[existing.Count - 1];
                var instance = Construct(type);
                Register(type, instance);
                return instance;
            }
        }

        private object Construct(Type type)
        {
            if (type.IsInterface || type.IsAbstract)
                throw new InvalidOperationException($"Nothing is registered for {type.FullName}.");
            var constructor = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance)
                .OrderByDescending(c => c.GetParameters().All(p => IsService(p.ParameterType)))
                .ThenByDescending(c => c.GetParameters().Length)
                .FirstOrDefault() ?? throw new InvalidOperationException($"{type.FullName} has no public constructor.");
            return constructor.Invoke(constructor.GetParameters().Select(p => Build(p.ParameterType)).ToArray());
        }
    }
}
