/*
 * Loads the test plug-in into a second application domain through a CrossDomainAssemblyLoader
 * created in that domain, then binds IGreeter to the plug-in's Greeter and checks that its calls
 * run there, since Greeter reports the friendly name of the domain it runs in. A second test hands
 * a CrossDomainLogger to the plug-in so that an entry made in the other domain lands in an
 * in-memory logger of this one. A third test checks that Assembly.Load finds a dynamic assembly by
 * full name once AssemblyLocator is initialised.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;
using Zenlefen.Logger;
using Zenlefen.Tests.Plugin;
using Zenlefen.Utilities;

namespace Zenlefen.Tests
{
    public class CrossDomainTests
    {
        // A second domain based in the build folder, with the plug-in loaded in it
        static CrossDomainAssemblyLoader LoadPluginInNewDomain(string name, out AppDomain domain)
        {
            domain = AppDomain.CreateDomain(name, null, new AppDomainSetup { ApplicationBase = TestFolders.Build });
            Type loaderType = typeof(CrossDomainAssemblyLoader);
            // CreateInstanceAndUnwrap builds the loader inside the new domain and returns a proxy,
            // so Load and BindToInterface run there.
            CrossDomainAssemblyLoader loader = (CrossDomainAssemblyLoader)domain.CreateInstanceAndUnwrap(loaderType.Assembly.FullName, loaderType.FullName);
            // The 7 given here is what the first test reads back as loader.ID.
            loader.Load(typeof(IGreeter).Assembly.GetName(), 7, loaderType.Assembly.CodeBase);
            return loader;
        }

        [Fact]
        public void AssemblyLoaderBindsInSecondDomain()
        {
            AppDomain domain;
            CrossDomainAssemblyLoader loader = LoadPluginInNewDomain("LoaderDomain", out domain);

            IGreeter greeter = (IGreeter)loader.BindToInterface(typeof(IGreeter));

            Assert.Equal(7, loader.ID);
            Assert.Equal("Hello you from LoaderDomain", greeter.Greet("you"));
            loader.MarkForDisposal();
            AppDomain.Unload(domain);
        }

        [Fact]
        public void CrossDomainLoggerReceivesEntriesFromSecondDomain()
        {
            AppDomain domain;
            CrossDomainAssemblyLoader loader = LoadPluginInNewDomain("LoggerDomain", out domain);
            // true makes an in-memory logger whose queued entries MessageCount and NextMessage
            // read.
            QLogger logger = new QLogger(true, null, null);
            CrossDomainLogger crossDomainLogger = new CrossDomainLogger();
            crossDomainLogger.SetLogger(logger);

            ((IGreeter)loader.BindToInterface(typeof(IGreeter))).Log(crossDomainLogger, "plug-in entry");

            Assert.Equal(1, logger.MessageCount);
            QLogEntry entry = logger.NextMessage;
            Assert.Equal("plug-in entry from LoggerDomain", entry.Message);
            Assert.Equal(LOG_LEVEL.L2_INFO, entry.Level);
            crossDomainLogger.MarkForDisposal();
            loader.MarkForDisposal();
            AppDomain.Unload(domain);
        }

        [Fact]
        public void AssemblyLocatorResolvesLoadedAssemblies()
        {
            AssemblyLocator.Init(null);
            // Mono's own loader finds assemblies loaded from files by name, but not dynamic ones
            AssemblyBuilder dynamic = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("LocatorProbe"), AssemblyBuilderAccess.Run);

            // Assert.Same asks for the very AssemblyBuilder defined above, not a new load of it.
            Assert.Same(dynamic, Assembly.Load(dynamic.FullName));
        }
    }
}
