// Stand-in: System.Runtime.Loader.AssemblyLoadContext, which Mono lacks (Revit and AutoCAD host the
// .NET runtime that has it). Only the members the launchers call, on Assembly.LoadFrom and
// AppDomain.AssemblyResolve.
using System;
using System.Reflection;

namespace System.Runtime.Loader
{
    public class AssemblyLoadContext
    {
        public static AssemblyLoadContext Default { get; } = new AssemblyLoadContext();

        private Func<AssemblyLoadContext, AssemblyName, Assembly> _resolving;

        /// <summary>Un solo contexto: el del dominio.</summary>
        public static AssemblyLoadContext GetLoadContext(Assembly assembly) => Default;

        public event Func<AssemblyLoadContext, AssemblyName, Assembly> Resolving
        {
            add
            {
                if (_resolving == null) { AppDomain.CurrentDomain.AssemblyResolve += Resolver; }
                _resolving += value;
            }
            remove { _resolving -= value; }
        }

        public Assembly LoadFromAssemblyPath(string assemblyPath) => Assembly.LoadFrom(assemblyPath);

        private Assembly Resolver(object sender, ResolveEventArgs args)
        {
            var nombre = new AssemblyName(args.Name);
            foreach (Func<AssemblyLoadContext, AssemblyName, Assembly> f in _resolving?.GetInvocationList() ?? new Delegate[0])
            {
                var a = f(this, nombre);
                if (a != null) { return a; }
            }
            return null;
        }
    }
}
