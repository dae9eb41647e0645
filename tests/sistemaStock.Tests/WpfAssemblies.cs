using Xunit;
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

// Runs only on Windows: for tests whose path runs WPF code (App's static constructor registers class
// handlers, the label renderer encodes PNGs); PresentationCore's native start has no Linux counterpart.
public sealed class WindowsFactAttribute : FactAttribute
{
    public WindowsFactAttribute()
    {
        if (!OperatingSystem.IsWindows())
            Skip = "Necesita WPF, que corre en Windows.";
    }
}
