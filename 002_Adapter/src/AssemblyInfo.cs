using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("Patch Management Engine (PME) Adapter component.")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("ValteMex MSP UK Ltd.")]
[assembly: AssemblyProduct("Patch Management Engine (PME)")]
[assembly: AssemblyCopyright("\x00A9 2017 ValteMex MSP UK Ltd. All rights reserved")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

[assembly: ComVisible(false)]

[assembly: AssemblyVersion("2.3.0.5120")]
[assembly: AssemblyFileVersion("2.3.0.5120")]
