// Stands in for MvvmCross: the IoC container with constructor injection.
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.Logging;

namespace MvvmCross.IoC;

public interface IMvxIoCProvider
{
    T Resolve<T>() where T : class;
    bool TryResolve<T>([MaybeNullWhen(false)] out T resolved) where T : class;
    T IoCConstruct<T>() where T : class;
    void RegisterSingleton<TInterface>(TInterface theObject) where TInterface : class;
    void RegisterType<TInterface>(Func<TInterface> constructor) where TInterface : class;
    void RegisterType<TFrom, TTo>() where TFrom : class where TTo : class, TFrom;
    void RegisterType<TType>() where TType : class;
    void LazyConstructAndRegisterSingleton<TInterface, TType>() where TInterface : class where TType : class, TInterface;
}

/// <summary>
/// Registered types give a new instance per resolve, singletons one. An unregistered concrete class
/// is built through its public constructor with the most parameters that the container can fill;
/// ILogger&lt;T&gt; comes from the registered ILoggerFactory. The container resolves itself.
/// </summary>
public class MvxIoCProvider : IMvxIoCProvider
{
    private readonly ConcurrentDictionary<Type, Func<object>> registrations = new();

    [ThreadStatic]
    private static HashSet<Type>? constructing;

    public MvxIoCProvider()
    {
        RegisterSingleton<IMvxIoCProvider>(this);
    }

    public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

    public bool TryResolve<T>([MaybeNullWhen(false)] out T resolved) where T : class
    {
        try
        {
            resolved = Resolve<T>();
            return true;
        }
        catch (ResolveException)
        {
            resolved = null;
            return false;
        }
    }

    public T IoCConstruct<T>() where T : class => (T)Construct(typeof(T));

    public void RegisterSingleton<TInterface>(TInterface theObject) where TInterface : class
        => registrations[typeof(TInterface)] = () => theObject;

    public void RegisterType<TInterface>(Func<TInterface> constructor) where TInterface : class
        => registrations[typeof(TInterface)] = constructor;

    public void RegisterType<TFrom, TTo>() where TFrom : class where TTo : class, TFrom
        => registrations[typeof(TFrom)] = () => Construct(typeof(TTo));

    public void RegisterType<TType>() where TType : class => RegisterType<TType, TType>();

    public void LazyConstructAndRegisterSingleton<TInterface, TType>() where TInterface : class where TType : class, TInterface
    {
        object gate = new();
        object? instance = null;
        registrations[typeof(TInterface)] = () =>
        {
            lock (gate)
            {
                return instance ??= Construct(typeof(TType));
            }
        };
    }

    private object Resolve(Type type)
    {
        if (registrations.TryGetValue(type, out var factory))
        {
            return factory();
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ILogger<>))
        {
            return Activator.CreateInstance(typeof(Logger<>).MakeGenericType(type.GenericTypeArguments), Resolve<ILoggerFactory>())!;
        }
        // A type with no registration is built here through its constructor, whereas MvvmCross's
        // Resolve fails for an unregistered type and only IoCConstruct builds one.
        return Construct(type);
    }

    private object Construct(Type type)
    {
        if (!type.IsClass || type.IsAbstract || type == typeof(string))
        {
            throw new ResolveException($"{type} is not registered and cannot be constructed.");
        }
        constructing ??= [];
        if (!constructing.Add(type))
        {
            throw new ResolveException($"Circular dependency while constructing {type}.");
        }
        try
        {
            ResolveException? failure = null;
            foreach (ConstructorInfo constructor in type.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
            {
                object?[] arguments;
                try
                {
                    arguments = constructor.GetParameters().Select(ResolveParameter).ToArray();
                }
                catch (ResolveException e)
                {
                    failure ??= new ResolveException($"Cannot construct {type}: {e.Message}");
                    continue;
                }
                try
                {
                    return constructor.Invoke(arguments);
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    ExceptionDispatchInfo.Throw(e.InnerException);
                }
            }
            throw failure ?? new ResolveException($"{type} has no public constructor.");
        }
        finally
        {
            constructing.Remove(type);
        }
    }

    private object? ResolveParameter(ParameterInfo parameter)
    {
        try
        {
            return Resolve(parameter.ParameterType);
        }
        catch (ResolveException) when (parameter.HasDefaultValue)
        {
            return parameter.DefaultValue;
        }
    }

    private sealed class ResolveException(string message) : InvalidOperationException(message);
}
