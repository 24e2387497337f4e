/*
 * Exercises NORROTO's static configuration and helpers, each test inside a fresh random temporary
 * folder that serves as both NORROTO_Folder and the current directory and is deleted afterwards.
 * The catalog tests build a certificate trust list by hand with Der and Member, sign it with
 * test.pfx through SignedCms, and check ValidateCatalog against files written into the folder.
 * Other tests start NORROTO.exe under mono, run install scripts through ExecuteInstaller, and
 * reach private members of NORROTOHelpers through reflection to build and step the progress
 * window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NORROTO;
using NORROTO.Utilities;
using Xunit;

// NORROTOConfiguration is static: the tests take turns
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Run with WINDIR pointing at stubs/windows, MONO_IOMAP=all and a display (xvfb-run), as the README's test command does
    public class NORROTOTests : IDisposable
    {
        const string Sha1 = "1.3.14.3.2.26", Sha256 = "2.16.840.1.101.3.4.2.1";
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder.
        /// </summary>
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public NORROTOTests()
        {
            // Static settings outlive a test, so each test starts from these values;
            // NORROTO_LogFile is not reset here and keeps whatever an earlier test gave it.
            NORROTOConfiguration.NORROTO_Folder = folder;
            NORROTOConfiguration.NORROTO_GUImode = false;
            NORROTOConfiguration.NORROTO_Timeout = 0;
            // Relative paths, such as the config file that ProgressWindow writes and the relative
            // log path, then resolve inside the test folder.
            Directory.SetCurrentDirectory(folder);
        }

        public void Dispose()
        {
            // Steps out of the folder first, so the current directory does not refer to the folder
            // being deleted.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Creates missing parent folders, so names such as data/readme.txt work, and returns the
        /// full path for use in catalogs and asserts.
        /// </summary>
        string Write(string name, string content)
        {
            string path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void ProgramLogsItsArgumentsAndStopsAtThePublisherGate()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NORROTO.exe"), Path.Combine(folder, "NORROTO.exe"));
            // /log logs puts the log under folder/logs, and /timeout 1 appears as 60000 in the
            // log, so the switch is given in minutes and kept in milliseconds.
            using (var norroto = Process.Start(new ProcessStartInfo("mono", "NORROTO.exe /log logs /timeout 1 a b") { WorkingDirectory = folder, UseShellExecute = false }))
            {
                norroto.WaitForExit();
                Assert.Equal(134, norroto.ExitCode);
            }

            string log = File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "logs"), "NORROTO_*.log").Single());
            Assert.Contains(" - GUIMode : False\n - Timeout : 60000\n", log);
            Assert.Contains(" - Parameter : a\n - Parameter : b\n", log);
            // The run logs the mode, the timeout and both parameters before it ends at the
            // certificate check.
            Assert.EndsWith("[ERR] The Certificate of NORROTO is invalid\n", log);
        }

        [Fact]
        public void ArgumentsKeepQuotedPartsAndHandOnWhatIsNoSwitch()
        {
            var args = new List<string>();
            var parameters = new List<string>();
            // As the asserts trace it, /timeout followed by a non-number leaves the timeout at 0,
            // /d turns GUI mode on, /log followed by a slash-led word puts the log in the current
            // folder and leaves /abs/path as a parameter, and the quoted "my file" stays one
            // parameter.
            ArgumentsHelpers.CollectArguments("/timeout x /d \"my file\" /log /abs/path 5", ref args);
            ArgumentsHelpers.ParseArguments(args, ref parameters);

            Assert.Equal(new[] { "my file", "/abs/path", "5" }, parameters);
            Assert.Equal(0, NORROTOConfiguration.NORROTO_Timeout);
            Assert.True(NORROTOConfiguration.NORROTO_GUImode);
            Assert.Equal(folder, Path.GetDirectoryName(NORROTOConfiguration.NORROTO_LogFile));
        }

        /// <summary>
        /// Encodes one DER element: the tag, then the length in one byte below 128 or as 0x82 plus
        /// two big-endian bytes (300 gives 82 01 2C), then the parts joined together.
        /// </summary>
        static byte[] Der(byte tag, params byte[][] parts)
        {
            byte[] value = parts.SelectMany(part => part).ToArray();
            byte[] length = value.Length < 0x80 ? new[] { (byte)value.Length } : new byte[] { 0x82, (byte)(value.Length >> 8), (byte)value.Length };
            return new[] { tag }.Concat(length).Concat(value).ToArray();
        }

        // A catalog member: its tag and its SPC_INDIRECT_DATA attribute holding the file's digest
        static byte[] Member(string digestOid, byte[] digest)
        {
            // ValidateCatalog recurses into constructed elements until it meets exactly an OID and
            // a SET; from there it takes the SET's first SEQUENCE, that SEQUENCE's second element,
            // and that element's second element, which is the inner digest. The outer OCTET STRING
            // is primitive, so the search never enters it.
            return Der(0x30, Der(0x04, digest), Der(0x31, Der(0x30, CryptoConfig.EncodeOID("1.3.6.1.4.1.311.2.1.4"),
                Der(0x31, Der(0x30, Der(0x30, CryptoConfig.EncodeOID("1.3.6.1.4.1.311.2.1.25")),
                    Der(0x30, Der(0x30, CryptoConfig.EncodeOID(digestOid), Der(0x05)), Der(0x04, digest)))))));
        }

        // A security catalog: a certificate trust list of the members, signed by a test certificate that is not IXVEVO's
        void WriteCatalog(params byte[][] members)
        {
            // Only the members' SEQUENCE yields hashes; the OCTET STRING and time are primitive
            // and are skipped, and the OID SEQUENCEs hold too few elements to match a member.
            byte[] ctl = Der(0x30, Der(0x30, CryptoConfig.EncodeOID("1.3.6.1.4.1.311.12.1.1")), Der(0x04, new byte[] { 1, 2, 3, 4 }),
                Der(0x17, Encoding.ASCII.GetBytes("261219000000Z")), Der(0x30, CryptoConfig.EncodeOID("1.3.6.1.4.1.311.12.1.2"), Der(0x05)),
                Der(0x30, members));
            // ValidateCatalog checks the first byte of the decoded content, so it reads the list
            // whether or not the content comes back wrapped in an OCTET STRING.
            var catalog = new SignedCms(new ContentInfo(new Oid("1.3.6.1.4.1.311.10.1"), ctl));
            catalog.ComputeSignature(new CmsSigner(new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test.pfx"), "")));
            File.WriteAllBytes(Path.Combine(folder, NORROTOConfiguration.NORROTO_Catalog), catalog.Encode());
        }

        bool ValidatePackage()
        {
            // NORROTO_excludedFiles is rebuilt on every read, so it includes whatever log path the
            // test has just set.
            return CatalogHelpers.ValidateCatalog(folder, NORROTOConfiguration.NORROTO_Catalog, NORROTOConfiguration.NORROTO_excludedFiles);
        }

        void PackageWithCatalog()
        {
            Write("NORROTO.exe", "not in the catalog");
            // A relative path, which ValidateCatalog joins to the package folder, so the log under
            // logs is excluded even though it is not in the catalog.
            NORROTOConfiguration.NORROTO_LogFile = Path.Combine("logs", "NORROTO_1.log");
            Write(NORROTOConfiguration.NORROTO_LogFile, "not in the catalog");
            // install.cmd is listed only by its SHA1 and data/readme.txt only by its SHA256; a
            // file counts as covered when either of its two hashes is in the catalog, and the
            // catalog and NORROTO.exe are excluded.
            WriteCatalog(Member(Sha1, SHA1.Create().ComputeHash(File.ReadAllBytes(Write("install.cmd", "exit 0")))),
                Member(Sha256, SHA256.Create().ComputeHash(File.ReadAllBytes(Write("data/readme.txt", "notes")))));
        }

        [Fact]
        public void CatalogCoversEveryFileButTheExcludedOnes()
        {
            PackageWithCatalog();
            Assert.True(ValidatePackage());
        }

        [Fact]
        public void ChangedOrUnlistedFileOrUndecodableCatalogIsInvalid()
        {
            PackageWithCatalog();
            // A file that no catalog member lists fails the whole package.
            Write("data/extra.txt", "unlisted");
            Assert.False(ValidatePackage());

            File.Delete(Path.Combine(folder, "data/extra.txt"));
            // New content gives new hashes, so the listed SHA256 no longer matches.
            Write("data/readme.txt", "changed");
            Assert.False(ValidatePackage());

            // Text is not valid CMS, so Decode throws and ValidateCatalog catches the exception
            // and returns false.
            Write(NORROTOConfiguration.NORROTO_Catalog, "no catalog");
            Assert.False(ValidatePackage());
        }

        [Fact]
        public void PeFileIsCheckedByItsImageHash()
        {
            byte[] pe = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuariLor.exe"));
            // The start of the optional header: the offset stored at 0x3c, plus the 4-byte PE
            // signature and the 20-byte file header.
            int header = BitConverter.ToInt32(pe, 0x3c) + 24;
            // A PE32 image hash leaves out the checksum and the certificate table entry; this file has no certificates
            byte[] image = pe.Take(header + 64).Concat(pe.Skip(header + 68).Take(60)).Concat(pe.Skip(header + 136)).ToArray();
            // Only the SHA256 of the image is listed, so the file can pass only through its image
            // hash and never through its whole-content hash.
            WriteCatalog(Member(Sha256, SHA256.Create().ComputeHash(image)));

            // The flipped bit lies in the checksum, which the image hash leaves out, so the
            // changed file still validates.
            pe[header + 64] ^= 1;
            File.WriteAllBytes(Path.Combine(folder, "tool.exe"), pe);
            Assert.True(ValidatePackage());

            // With no certificates, the image hash runs to the file's end, so flipping the last
            // byte breaks the match.
            pe[pe.Length - 1] ^= 1;
            File.WriteAllBytes(Path.Combine(folder, "tool.exe"), pe);
            Assert.False(ValidatePackage());
        }

        [Fact]
        public void InstallScriptGetsTheParametersAndItsExitCodeComesBack()
        {
            // Both cmd's %1 %2 and a POSIX shell's $1 $2 are written, so the check holds whichever
            // interpreter runs the script.
            string script = Write("install.cmd", "echo %1 %2 $1 $2 > out.txt\nexit 7\n");
            Assert.Equal(7, NORROTOHelpers.ExecuteInstaller(script, new List<string> { "alpha", "beta" }));
            Assert.Contains("alpha beta", File.ReadAllText(Path.Combine(folder, "out.txt")));
        }

        [Fact]
        public void InstallScriptThatOutlivesTheTimeoutIsKilled()
        {
            // The sleep runs in a subshell, so the test also shows whether processes started by
            // the script are stopped.
            string script = Write("install.cmd", "(sleep 2; echo late > late.txt)\nexit 0\n");
            NORROTOConfiguration.NORROTO_Timeout = 500;
            var watch = Stopwatch.StartNew();
            Assert.NotEqual(0, NORROTOHelpers.ExecuteInstaller(script, new List<string>()));
            // The script would take about 2 s, so returning within 500 to 1500 ms means the
            // timeout ended it.
            Assert.InRange(watch.ElapsedMilliseconds, 500, 1500);

            // What the script started is killed with it
            Thread.Sleep(2500);
            Assert.False(File.Exists(Path.Combine(folder, "late.txt")));
        }

        [Fact]
        public void InstallScriptLookupFindsOnlySupportedScripts()
        {
            // The lookup Program does
            Func<string> lookup = () => NORROTOConfiguration.NORROTO_Installscripts.Select(script => Path.Combine(folder, script)).FirstOrDefault(File.Exists);
            Write("install.ps1", "");
            Assert.Null(lookup());
            Assert.Equal(Write("install.bat", ""), lookup());
        }

        static object Call(string method, params object[] args)
        {
            // Invoke writes ref and out results back into the args array, which ProgressWindow
            // relies on to read them.
            return typeof(NORROTOHelpers).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        static void Set(string field, object value)
        {
            typeof(NORROTOHelpers).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }

        // What SetupGUIMode does before it shows the window, whose closing ends the program
        static Form ProgressWindow(string config)
        {
            // A relative name, so the config lands in the test folder that the constructor made
            // current.
            File.WriteAllText(NORROTOConfiguration.NORROTO_Config, config);
            // The three by-ref inputs of LoadProgressConfig: stage count, title and flag list,
            // which are read back after the call.
            object[] loaded = { 0, string.Empty, new List<string>() };
            Set("progressbarStyle", Call("LoadProgressConfig", loaded));
            Set("progressbarStage", loaded[0]);
            Set("progressbarTitle", loaded[1]);
            Set("progressbarChkFlgs", loaded[2]);
            object[] window = { new Form() };
            // InitializeGUI gets the form by reference, so the window is read back from the array.
            Call("InitializeGUI", window);
            return (Form)window[0];
        }

        [Fact]
        public void ValidProgressConfigGivesBlocksThatTheStageFlagsStep()
        {
            Form window = ProgressWindow("<PBConfig><title>Updating</title><stage>2</stage><chkflg><f>Stage1.flg</f><f>stage2.flg</f></chkflg></PBConfig>");
            ProgressBar bar = window.Controls.OfType<ProgressBar>().Single();
            Assert.Equal("Updating", window.Text);
            Assert.Equal(ProgressBarStyle.Blocks, bar.Style);

            // Written in lower case, although the config names it Stage1.flg, and it is still
            // counted.
            Write("stage1.flg", "");
            Call("UpdateProgress", bar);
            Assert.Equal(60, bar.Value);
            Write("stage2.flg", "");
            Call("UpdateProgress", bar);
            Assert.Equal(110, bar.Value);
        }

        [Fact]
        public void InvalidProgressConfigFallsBackToMarquee()
        {
            // Three stages but only one flag: the config is rejected, so the default caption and a
            // marquee bar are used.
            Form window = ProgressWindow("<PBConfig><title>Updating</title><stage>3</stage><chkflg><f>stage1.flg</f></chkflg></PBConfig>");
            Assert.Equal(NORROTOConfiguration.NORROTO_Caption, window.Text);
            Assert.Equal(ProgressBarStyle.Marquee, window.Controls.OfType<ProgressBar>().Single().Style);
        }
    }
}
