/*
 * Integration tests that run UpdateTask.execute without a form against the machine's Windows
 * Installer. They then check which products are installed under one upgrade code and what the
 * newest install log says. Each test starts from cleared profile folders and a fresh scratch
 * directory. Older versions are built on the fly with wixl and installed first. A local HTTP
 * listener serves a package when the cached copies have been deleted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using NUnit.Framework;

namespace DikeUpdaterWin
{
    public class UpdateTaskTests
    {
        /// <summary>
        /// Records every message and, when one starts with cancelOn, sets the task's cancel flag as
        /// the cancel button would, so a run can be stopped at a chosen step.
        /// </summary>
        class Recorder : IProgress<UpdateTaskStatus>
        {
            public List<string> messages = new List<string>();
            public UpdateTask task;
            public string cancelOn;
            public void Report(UpdateTaskStatus s)
            {
                messages.Add(s.msg);
                if (cancelOn != null && s.msg.StartsWith(cancelOn)) task.userCanceled = true;
            }
        }

        static readonly string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        /// <summary>
        /// Climbs four directories from the test output folder to reach src, which holds
        /// package.wxs and package.msi.
        /// </summary>
        static readonly string src = Path.Combine(TestContext.CurrentContext.TestDirectory, "..", "..", "..", "..", "src");
        string work;

        [SetUp]
        public void SetUp()
        {
            // Clearing both folders means Execute can only find install logs written during the
            // current test.
            foreach (string dir in new[] { Path.Combine(home, ".dike"), Path.Combine(home, ".msistub") })
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            work = Path.Combine(Path.GetTempPath(), "updater-tests");
            if (Directory.Exists(work)) Directory.Delete(work, true);
            Directory.CreateDirectory(work);
        }

        string BuildPackage(string version)
        {
            string wxs = Path.Combine(src, "package.wxs");
            string msi = Path.Combine(work, "Placeholder_" + version + ".msi");
            // Version is passed as a wixl define, so one source yields any older version; a
            // nonzero exit fails the test.
            Process wixl = Process.Start(new ProcessStartInfo("wixl", string.Format("-D Version={0} -o \"{1}\" \"{2}\"", version, msi, wxs)) { UseShellExecute = false });
            wixl.WaitForExit();
            Assert.That(wixl.ExitCode, Is.EqualTo(0));
            return msi;
        }

        static string Install(string package, string commandLine = "")
        {
            Assert.That(MSI.MsiInstallProduct(package, commandLine), Is.EqualTo(0));
            return Installed().Last();
        }

        static List<string> Installed()
        {
            var codes = new List<string>();
            // Holds a braced GUID's 38 characters plus the terminating null; codes.Count doubles
            // as the next index, and enumeration stops at the first nonzero return.
            StringBuilder code = new StringBuilder(39);
            while (MSI.MsiEnumRelatedProducts("{1DD895AC-94CD-4435-A00D-3DCEAC333281}", 0, codes.Count, code) == 0)
            {
                codes.Add(code.ToString());
            }
            return codes;
        }

        static string Info(string productCode, string property)
        {
            StringBuilder val = new StringBuilder(256);
            // Carries the buffer size in and the value length out; a nonzero status fails the
            // test.
            int len = 256;
            Assert.That(MSI.MsiGetProductInfo(productCode, property, val, ref len), Is.EqualTo(0));
            return val.ToString();
        }

        static bool PerMachine(string productCode)
        {
            bool elevated;
            Assert.That(MSI.MsiIsProductElevated(productCode, out elevated), Is.EqualTo(0u));
            return elevated;
        }

        static string Execute(Recorder recorder, bool canceledBefore = false)
        {
            // A zero handle runs the task with no owner window; canceledBefore sets the flag
            // before execute, so the run starts already canceled.
            recorder.task = new UpdateTask(IntPtr.Zero, recorder);
            recorder.task.userCanceled = canceledBefore;
            recorder.task.execute();
            // Picks the most recently written install log and reads it as little-endian UTF-16.
            string log = Directory.GetFiles(Path.Combine(home, ".dike"), "install_log_*.log").OrderBy(File.GetLastWriteTimeUtc).Last();
            return File.ReadAllText(log, new UnicodeEncoding(false, false));
        }

        [Test]
        public void TranslateMsiProductCode_PacksTheGuid()
        {
            // Worked example: the first three groups are reversed digit by digit (12345678 to
            // 87654321, 9ABC to CBA9, DEF0 to 0FED), and the last two swap the digits of each byte
            // (12 to 21, 56 to 65).
            Assert.That(MSI.TranslateMsiProductCode(new Guid("{12345678-9ABC-DEF0-1234-56789ABCDEF0}")),
                Is.EqualTo("87654321CBA90FED21436587A9CBED0F"));
        }

        [Test]
        public void FreshInstall_InstallsTheEmbeddedPackagePerUser()
        {
            string log = Execute(new Recorder());

            Assert.That(File.Exists(Path.Combine(home, ".dike", "Installers", "DikeGoSign.msi")));
            string product = Installed().Single();
            Assert.That(Info(product, "VersionString"), Is.EqualTo("7.1.0"));
            Assert.That(PerMachine(product), Is.False);
            Assert.That(log.TrimEnd(), Does.EndWith("Transaction ended. Result: 0"));
        }

        /// <summary>
        /// Each case gives the old version, its install command line, and the path and UI level
        /// text the log must contain; with ALLUSERS=1 the old product is per machine, yet the new
        /// one must still be per user.
        /// </summary>
        [TestCase("7.0.5", "", "Updating from", "UI level 770")]
        [TestCase("7.0.5", "ALLUSERS=1", "Updating from", "UI level 5")]
        [TestCase("7.0.2", "", "Executing fresh install", "UI level 5")]
        public void Update_RemovesTheOlderVersionAndInstallsTheNewOne(string version, string commandLine, string path, string uiLevel)
        {
            string old = Install(BuildPackage(version), commandLine);

            string log = Execute(new Recorder());

            string product = Installed().Single();
            Assert.That(product, Is.Not.EqualTo(old));
            Assert.That(Info(product, "VersionString"), Is.EqualTo("7.1.0"));
            Assert.That(PerMachine(product), Is.False);
            Assert.That(log, Does.Contain(path).And.Contain(uiLevel).And.Contain("Transaction ended. Result: 0"));
        }

        [Test]
        public void SameProductCode_IsLeftInPlace()
        {
            string mine = Install(Path.Combine(src, "package.msi"));

            string log = Execute(new Recorder());

            Assert.That(Installed(), Is.EqualTo(new[] { mine }));
            // The product installed from src/package.msi must be the only one afterwards, and no
            // removal may be logged.
            Assert.That(log, Does.Not.Contain("Removing").And.Contain("Transaction ended. Result: 0"));
        }

        [Test]
        public void Cancel_RollsBack()
        {
            // Canceled before it starts, the run must leave nothing installed and log a rollback
            // with result 1.
            string log = Execute(new Recorder(), true);
            Assert.That(Installed(), Is.Empty);
            Assert.That(log, Does.Contain("Transaction rolled back").And.Contain("Transaction ended. Result: 1"));

            string old = Install(BuildPackage("7.0.5"));
            // Cancels at the first message starting with Aggiornamento while 7.0.5 is installed;
            // the old product must survive and the removal step must log its status.
            log = Execute(new Recorder { cancelOn = "Aggiornamento" });
            Assert.That(Installed(), Is.EqualTo(new[] { old }));
            Assert.That(log, Does.Contain("RemoveInstalledProducts: 1602").And.Contain("Transaction rolled back"));
        }

        /// <summary>Installs 7.0.5, deletes its cached and its original package, and serves the original's bytes, or a 404 when not found.</summary>
        string InstallWithoutPackages(bool found, out string original, out HttpListener server)
        {
            original = BuildPackage("7.0.5");
            string old = Install(original);
            byte[] body = File.ReadAllBytes(original);
            File.Delete(original);
            // Deleting both the build output and the cached copy named by LocalPackage leaves no
            // local package for 7.0.5.
            File.Delete(Info(old, "LocalPackage"));

            // The local variable lets the lambda capture the listener, because C# forbids
            // capturing an out parameter.
            HttpListener listener = server = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:18765/");
            listener.Start();
            // Answers one request at a time: status 200 with the package bytes only for /7.0.5.msi
            // when found is true, and 404 otherwise.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    bool served = found && context.Request.Url.AbsolutePath == "/7.0.5.msi";
                    context.Response.StatusCode = served ? 200 : 404;
                    if (served) context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return old;
        }

        [Test]
        public void MissingPackage_IsDownloadedBeforeTheRemoval()
        {
            string original;
            HttpListener server;
            InstallWithoutPackages(true, out original, out server);
            Recorder recorder = new Recorder();

            // Disposing the listener after Execute stops it from listening.
            using (server) Execute(recorder);

            // The downloaded package must be written back at the original build path.
            Assert.That(File.Exists(original));
            Assert.That(recorder.messages, Has.Some.StartsWith("Download in corso"));
            Assert.That(Info(Installed().Single(), "VersionString"), Is.EqualTo("7.1.0"));
        }

        [Test]
        public void MissingPackage_NotServed_RollsBack()
        {
            string original;
            HttpListener server;
            string old = InstallWithoutPackages(false, out original, out server);

            string log;
            using (server) log = Execute(new Recorder());

            // With the package unavailable, the removal fails and the transaction rolls back,
            // leaving 7.0.5 as the only product.
            Assert.That(Installed(), Is.EqualTo(new[] { old }));
            Assert.That(log, Does.Contain("no package that opens as an installer database")
                .And.Contain("RemoveInstalledProducts: 1612").And.Contain("Transaction rolled back"));
        }
    }
}
