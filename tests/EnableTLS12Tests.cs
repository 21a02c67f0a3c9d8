/*
 * Tests the TLS helper and the dependency loaders. The first test checks the exact protocol flags
 * left behind. The theory builds a small DepProbe assembly once into a data folder that normal
 * probing never searches. It then loads that assembly in a fresh application domain after creating
 * only the registering type. The location it reports proves the loader found the assembly in the
 * data folder.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

public class EnableTLS12Tests
{
    [Fact]
    public void EnableTLS12_LeavesTls12AndTls11()
    {
        new EnableTLS12.TLSHelper().EnableTLS12();
        // Equality demands exactly these two flags, so any other protocol left on fails the test.
        Assert.Equal(SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11, ServicePointManager.SecurityProtocol);
    }

    // Each loader is tried in an application domain of its own, where only its class registers it.
    [Theory]
    [InlineData("EnableTLS12.TLSHelper, EnableTLS12")]
    [InlineData("ClosedXMLWrapper, part")]
    public void DependencyLoader_FindsAnAssemblyInTheDataFolder(string registeringType)
    {
        string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        Directory.CreateDirectory(data);
        // The probe assembly is emitted only when it is missing, so later runs reuse the file.
        if (!File.Exists(Path.Combine(data, "DepProbe.dll")))
        {
            var asm = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("DepProbe"), AssemblyBuilderAccess.Save, data);
            asm.DefineDynamicModule("DepProbe", "DepProbe.dll").DefineType("Probe", TypeAttributes.Public).CreateType();
            asm.Save("DepProbe.dll");
        }
        // A new domain starts with no loader registered, so each case sees only its own class's
        // resolver. The domain is unloaded in the finally block even when the assert fails.
        AppDomain domain = AppDomain.CreateDomain("loader", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
        try
        {
            domain.SetData("type", registeringType);
            // DoCallBack runs the static LoadProbe inside the new domain. SetData and GetData
            // carry the type name in and the location out.
            domain.DoCallBack(LoadProbe);
            Assert.Equal(Path.Combine(data, "DepProbe.dll"), domain.GetData("found"));
        }
        finally
        {
            AppDomain.Unload(domain);
        }
    }

    static void LoadProbe()
    {
        AppDomain domain = AppDomain.CurrentDomain;
        // Creating an instance of the type is what registers its loader. The true argument makes a
        // mistyped name throw instead of giving null.
        Activator.CreateInstance(Type.GetType((string)domain.GetData("type"), true));
        // Assembly.Load by simple name succeeds only if a resolver supplies the file, and Location
        // shows which one it was.
        domain.SetData("found", Assembly.Load("DepProbe").Location);
    }
}
