/*
 * Exercises the startup pieces of the program: the command-line parser, the saved settings,
 * document serialization and the ping collection's XML file. The settings test points
 * XMLConfig.ConfigurationPath at a fresh temporary directory and restores it afterwards. The file
 * tests write to unique temporary paths that are deleted in finally blocks, so no test reads
 * another's files or the user's own settings.
 */
using System;
using System.IO;
using PingView;
using Xunit;
using ZenraTra.Config;
using ZenraTra.Forms;

namespace PingView.Tests
{
    public class StartTests
    {
        [Fact]
        public void CommandLineAutostartWithFile()
        {
            CmdParser clArgs = new CmdParser();
            // Options are written with a leading slash and checked against the letter string; "/a"
            // sets option A and "file.xml" becomes argument 0.
            Assert.True(clArgs.Parse(new[] { "/a", "file.xml" }, "al?h", 1));
            Assert.Equal(1, clArgs.ArgumentCount);
            Assert.Equal("file.xml", clArgs.ArgumentString(0));
            // The option was passed in lower case and is queried in upper case, so OptionPresent
            // matches letters without regard to case.
            Assert.True(clArgs.OptionPresent('A'));
            Assert.False(clArgs.OptionPresent('L'));
        }

        [Fact]
        public void CommandLineOptionsIgnoreCaseAndUnknownFails()
        {
            CmdParser clArgs = new CmdParser();
            Assert.True(clArgs.Parse(new[] { "/L" }, "al?h", 1));
            Assert.True(clArgs.OptionPresent('L'));
            Assert.Equal(0, clArgs.ArgumentCount);

            // The same parser is reused, and the L check below shows that each Parse call drops
            // the options of the call before it.
            Assert.True(clArgs.Parse(new[] { "/?" }, "al?h", 1));
            Assert.True(clArgs.OptionPresent('?'));
            Assert.False(clArgs.OptionPresent('L'));

            // A letter absent from the option string makes Parse return false.
            Assert.False(clArgs.Parse(new[] { "/x" }, "al?h", 1));

            // A value after an option is kept as an argument even though it starts with a slash.
            Assert.True(clArgs.Parse(new[] { "/a", "/tmp/coll.xml" }, "al?h", 1));
            Assert.Equal("/tmp/coll.xml", clArgs.ArgumentString(0));
        }

        [Fact]
        public void SettingsSurviveSaveAndLoad()
        {
            // A new directory per run, so Load starts with no saved file; the old path is put back
            // in finally.
            string sDir = Path.Combine(Path.GetTempPath(), "pvcfg" + Guid.NewGuid().ToString("N"));
            string sSaved = XMLConfig.ConfigurationPath;
            XMLConfig.ConfigurationPath = sDir;
            try
            {
                // With nothing saved yet, Load returns defaults, which leave the EULA unaccepted.
                Configurator cnf = Configurator.Load();
                Assert.False(cnf.HasUserAcceptedEULA);
                cnf.HasUserAcceptedEULA = true;
                cnf.FormWidth = 812;
                cnf.Autostart = true;
                cnf.CollectionFileName = "/tmp/coll.xml";
                cnf.RepositoryType = FormPingView.ERepositoryType.SQL;
                cnf.Browser = BrowserHelper.EBrowser.Firefox;
                cnf.UIOptions = FormPingView.EUIOptions.NoFindWarning;
                string sError;
                Assert.True(cnf.Save(out sError), sError);

                // A second Load builds a fresh object from disk, so each equality below checks
                // what was written, not the object still in memory.
                Configurator cnfLoaded = Configurator.Load();
                Assert.True(cnfLoaded.HasUserAcceptedEULA);
                Assert.Equal(812, cnfLoaded.FormWidth);
                Assert.True(cnfLoaded.Autostart);
                Assert.Equal("/tmp/coll.xml", cnfLoaded.CollectionFileName);
                Assert.Equal(FormPingView.ERepositoryType.SQL, cnfLoaded.RepositoryType);
                Assert.Equal(BrowserHelper.EBrowser.Firefox, cnfLoaded.Browser);
                Assert.Equal(FormPingView.EUIOptions.NoFindWarning, cnfLoaded.UIOptions);

                // A save that fails while serializing keeps the settings saved before.
                cnfLoaded.Browser = (BrowserHelper.EBrowser)9;
                Assert.False(cnfLoaded.Save(out sError));
                Assert.Equal(BrowserHelper.EBrowser.Firefox, Configurator.Load().Browser);
            }
            finally
            {
                XMLConfig.ConfigurationPath = sSaved;
                if (Directory.Exists(sDir))
                    Directory.Delete(sDir, true);
            }
        }

        [Fact]
        public void DocumentNamedAtCreationLoadsBack()
        {
            string sFile = Path.Combine(Path.GetTempPath(), "pvdoc" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                // The document is named with the bare file name and saved to the full path; the
                // test passes when that file loads back without an error.
                SerializedDocument doc = new SerializedDocument(Path.GetFileName(sFile));
                string sError;
                Assert.True(doc.Save(sFile, null, out sError), sError);
                SerializedDocument docLoaded;
                Assert.True(UtilitySerializer.Load(sFile, null, out docLoaded, out sError), sError);
            }
            finally
            {
                File.Delete(sFile);
            }
        }

        [Fact]
        public void CollectionXmlSavesAndLoadsBack()
        {
            // A group holding one TCP target checks that nesting, type, port and the third
            // MakeTarget argument, read back as Pings, all survive the file.
            PingCollection pngColl = PingCollection.Create();
            PingTarget ptGroup = pngColl.MakeTarget("127.0.0.1", "Loopback group", 1);
            ptGroup.Type = PingTarget.EType.Group;
            pngColl.Add(ptGroup);
            PingTarget ptTcp = pngColl.MakeTarget("127.0.0.2", "Loopback TCP", 2);
            ptTcp.Type = PingTarget.EType.TCP;
            ptTcp.Port = 8080;
            ptGroup.Add(ptTcp);

            string sFile = Path.Combine(Path.GetTempPath(), "pvcoll" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                pngColl.Save(sFile);
                string sError;
                PingCollection pngLoaded = PingCollection.Load(sFile, true, out sError);
                // A null error string is how Load reports success here.
                Assert.Null(sError);
                Assert.Equal(pngColl.CollectionGuid, pngLoaded.CollectionGuid);
                PingTarget ptGroupLoaded = (PingTarget)Assert.Single(pngLoaded.Branches);
                Assert.Equal("Loopback group", ptGroupLoaded.Name);
                Assert.Equal(PingTarget.EType.Group, ptGroupLoaded.Type);
                PingTarget ptTcpLoaded = (PingTarget)Assert.Single(ptGroupLoaded.Branches);
                Assert.Equal("127.0.0.2", ptTcpLoaded.Address);
                Assert.Equal(8080, ptTcpLoaded.Port);
                Assert.Equal(2, ptTcpLoaded.Pings);
                // On load, the child's Parent is set to the very group object found in Branches.
                Assert.Same(ptGroupLoaded, ptTcpLoaded.Parent);
            }
            finally
            {
                File.Delete(sFile);
            }
        }
    }
}
