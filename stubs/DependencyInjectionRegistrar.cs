// Stand-in for the Spectre.Console.Cli.Extensions.DependencyInjection package, which the package
// registry does not serve: a type registrar for Spectre.Console.Cli built on an IServiceCollection.
using Microsoft.Extensions.DependencyInjection;

namespace Spectre.Console.Cli.Extensions.DependencyInjection
{
    /// <summary>
    /// Registers Spectre's types in the service collection and resolves commands from the service
    /// provider built from it; disposing it disposes that provider.
    /// </summary>
    public sealed class DependencyInjectionRegistrar : ITypeRegistrar, IDisposable
    {
        private readonly IServiceCollection _services;
        private ServiceProvider? _provider;

        public DependencyInjectionRegistrar(IServiceCollection services)
        {
            _services = services;
        }

        public ITypeResolver Build()
        {
            _provider?.Dispose();
            _provider = _services.BuildServiceProvider();
            return new Resolver(_provider);
        }

        public void Register(Type service, Type implementation)
        {
            _services.AddSingleton(service, implementation);
        }

        public void RegisterInstance(Type service, object implementation)
        {
            _services.AddSingleton(service, implementation);
        }

        public void RegisterLazy(Type service, Func<object> factory)
        {
            _services.AddSingleton(service, _ => factory());
        }

        public void Dispose()
        {
            _provider?.Dispose();
        }

        private sealed class Resolver : ITypeResolver
        {
            private readonly IServiceProvider _provider;

            public Resolver(IServiceProvider provider)
            {
                _provider = provider;
            }

            public object? Resolve(Type? type)
            {
                return type == null ? null : _provider.GetService(type);
            }
        }
    }
}
