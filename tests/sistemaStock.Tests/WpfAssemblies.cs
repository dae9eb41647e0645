using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace sistemaStock.Tests;

// The program's classes name WPF types (App, windows, the dispatcher). On Linux their assemblies are
// found in wpf/ beside the tests (see the test project's CopyWpfForLinuxTests target).
internal static class WpfAssemblies
{
    [ModuleInitializer]
    internal static void Register()
    {
        AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            var path = Path.Combine(AppContext.BaseDirectory, "wpf", name.Name + ".dll");
            return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
        };
    }
}
