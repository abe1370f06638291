// Stand-in for .NET Core's AssemblyLoadContext (Mono has none): one context, the application's own,
// with the members Microsoft.Data.SqlClient calls.
using System.Reflection;

namespace System.Runtime.Loader
{
    /// <summary>El único contexto de carga: el del dominio de la aplicación.</summary>
    public class AssemblyLoadContext
    {
        public static AssemblyLoadContext Default { get; } = new AssemblyLoadContext();

        public static AssemblyLoadContext GetLoadContext(Assembly assembly) => Default;

        /// <summary>Se pide cuando el dominio no encuentra un ensamblado.</summary>
        public event Func<AssemblyLoadContext, AssemblyName, Assembly> Resolving
        {
            add => AppDomain.CurrentDomain.AssemblyResolve += Adaptar(value);
            remove => AppDomain.CurrentDomain.AssemblyResolve -= Adaptar(value);
        }

        /// <summary>El contexto por omisión no se descarga nunca.</summary>
        public event Action<AssemblyLoadContext> Unloading { add { } remove { } }

        public Assembly LoadFromAssemblyPath(string assemblyPath) => Assembly.LoadFrom(assemblyPath);

        private readonly Dictionary<Delegate, ResolveEventHandler> _adaptados = new Dictionary<Delegate, ResolveEventHandler>();

        private ResolveEventHandler Adaptar(Func<AssemblyLoadContext, AssemblyName, Assembly> manejador)
        {
            lock (_adaptados)
            {
                if (!_adaptados.TryGetValue(manejador, out var h))
                    _adaptados[manejador] = h = (_, e) => manejador(this, new AssemblyName(e.Name));
                return h;
            }
        }
    }
}
