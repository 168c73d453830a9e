/*
 * Loads assemblies that the runtime cannot find from the application's embedded resources, so
 * dependencies can ship inside the executable.
 */
using System;
using System.Reflection;
using System.Resources;
using System.Windows;

namespace Update
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomainAssemblyResolve;
        }

        private Assembly CurrentDomainAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Takes the simple name, so "Foo.Bar, Version=..." or "Foo.Bar.dll" becomes "Foo.Bar",
            // and then "Foo_Bar" to match the resource key naming.
            string assemblyName = args.Name.Contains(",") ? args.Name.Substring(0, args.Name.IndexOf(',')) : args.Name.Replace(".dll", "");
            assemblyName = assemblyName.Replace(".", "_");

            // Satellite "*.resources" lookups get null, so the runtime falls back to its normal
            // search.
            if (assemblyName.EndsWith("_resources"))
            {
                return null;
            }

            ResourceManager rm = new ResourceManager(GetType().Namespace + ".Properties.Resources", Assembly.GetExecutingAssembly());

            var assembly = (byte[])rm.GetObject(assemblyName);
            return assembly == null ? null : Assembly.Load(assembly);

        }
    }
}
