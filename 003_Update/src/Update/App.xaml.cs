/*
 * Loads referenced assemblies from the executable's embedded resources when normal probing fails;
 * the constructor hooks AppDomain.AssemblyResolve so the handler runs on each failed load.
 */
using System;
using System.Linq;
using System.Windows;
using System.Resources;
using System.Reflection;

namespace Update
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
        public App()
        {
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Keeps the simple name before the first comma, so "Foo.Bar, Version=…" becomes
            // "Foo.Bar" and then "Foo_Bar", the form used as the resource key.
            string dllName = args.Name.Contains(",") ? args.Name.Substring(0, args.Name.IndexOf(',')) : args.Name.Replace(".dll", "");
            dllName = dllName.Replace(".", "_");

            if (dllName.EndsWith("_resources")) return null;
            ResourceManager rm = new ResourceManager(GetType().Namespace + ".Properties.Resources", Assembly.GetExecutingAssembly());
            var assembly = (byte[])rm.GetObject(dllName);
            return assembly == null ? null : Assembly.Load(assembly);
        }
    }
}
