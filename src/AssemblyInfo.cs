using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyTitle("Brarovo.Front.Api.MiriZo")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("Release")]
[assembly: AssemblyCompany("")]
[assembly: AssemblyProduct("Brarovo.Front.Api.MiriZo")]
[assembly: AssemblyCopyright("Copyright © 2020")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.26.48711")]
[assembly: InternalsVisibleTo("Brarovo.Front.Api.MiriZo.Tests")]
