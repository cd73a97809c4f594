/*
 * Tests how Connect reacts as references are added to a project opened in the stub host: which
 * duplicates it drops, whether it adds the Common assembly from the folder stored in the registry,
 * and that nothing changes after disconnecting. xUnit builds a new instance per test, so each test
 * gets its own connected add-in and a freshly written key.
 */
using System;
using System.IO;
using System.Linq;

using Extensibility;
using Microsoft.Win32;
using VSLangProj;
using VisualStudio;
using Xunit;

namespace NationalInstruments.Vision.Tools.DotNET.Tests
{
    public class ConnectTests
    {
        private const string Key = @"SOFTWARE\Microsoft\.NETFramework\AssemblyFolders\NIVisionAssembly2008";
        private const string Vision = "/a/NationalInstruments.Vision.dll";
        private readonly Program ide = new Program();
        private readonly Connect connect = new Connect();
        private Array custom = new object[0];

        /// <summary>
        /// Set in the static constructor so the path is in place before any test touches the
        /// registry; the fresh temporary path keeps the writes out of any existing store.
        /// </summary>
        static ConnectTests()
        {
            // Mono reads it once, at the first registry call.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.GetTempPath() + Guid.NewGuid());
        }

        public ConnectTests()
        {
            connect.OnConnection(ide.Dte, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
                key.SetValue(null, "/opt/vision");
        }

        private string[] Add(string language, params string[] paths)
        {
            References references = ide.Open(language);
            foreach (string path in paths)
                references.Add(path);
            // Read after all adds, from the live list, so references the add-in removed or
            // inserted during each add show up in order.
            return references.Cast<Reference>().Select(reference => reference.Path).ToArray();
        }

        [Fact]
        public void VisionKeepsFirstAndAddsCommonFromInstallFolder()
        {
            // Common lands right after the first Vision because the add-in runs inside that Add
            // call, before Other is added; the later Vision from /b is dropped.
            Assert.Equal(new[] { Vision, "/opt/vision/NationalInstruments.Vision.Common.dll", "/a/Other.dll" },
                Add("CSharp", Vision, "/a/Other.dll", "/b/NationalInstruments.Vision.dll"));
        }

        [Fact]
        public void CommonKeepsFirstAndIsNotAddedAgain()
        {
            Assert.Equal(new[] { "/a/NationalInstruments.Vision.Common.dll", Vision },
                Add("VB", "/a/NationalInstruments.Vision.Common.dll", "/b/NationalInstruments.Vision.Common.dll", Vision));
        }

        [Fact]
        public void NoInstallFolderKeyAddsVisionAlone()
        {
            Registry.LocalMachine.DeleteSubKeyTree(Key);
            Assert.Equal(new[] { Vision }, Add("CSharp", Vision));
        }

        [Fact]
        public void DisconnectedLeavesReferences()
        {
            connect.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            // With the handler unsubscribed, the duplicate stays and no Common is added.
            Assert.Equal(new[] { Vision, Vision }, Add("CSharp", Vision, Vision));
        }
    }
}
