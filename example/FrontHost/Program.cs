// The start: does the host's part and no more. Loads the plug-in, reads its licence module and creates it only when that module is licensed.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;

namespace FrontHost
{
    internal static class Program
    {
        private static void Main()
        {
            // The plug-in's own build output: bin/Debug/net48 -> example/FrontHost -> src/bin/Debug/net48.
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../src/bin/Debug/net48/Brarovo.Front.Api.MiriZo.dll");
            var assembly = Assembly.LoadFrom(Path.GetFullPath(path));
            var pluginType = assembly.GetExportedTypes()
                .Single(t => t.IsClass && !t.IsAbstract && typeof(IFrontPlugin).IsAssignableFrom(t));
            var moduleId = pluginType.GetCustomAttribute<PluginLicenseModuleIdAttribute>().ModuleId;

            if (!new LicenseService().IsLicensed(moduleId))
            {
                Console.WriteLine($"Plug-in {pluginType.FullName} is not licensed (licence module {moduleId}): not created.");
                return;
            }
            Activator.CreateInstance(pluginType);
        }
    }
}
