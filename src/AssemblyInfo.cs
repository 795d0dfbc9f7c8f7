using System.Reflection;


[assembly: AssemblyTitle("ZenbeTro")]
[assembly: AssemblyCompany("Sysanix")]
[assembly: AssemblyVersion("1.5.48.0")]
[assembly: AssemblyFileVersion("1.5.48")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ZenbeTro.Tests")]
