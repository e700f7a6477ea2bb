using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using NUnit.Framework;

namespace DikeUpdaterWin
{
    public class UpdateTaskTests
    {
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
        string work;

        [SetUp]
        public void SetUp()
        {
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
            string wxs = Path.Combine(TestContext.CurrentContext.TestDirectory, "..", "..", "..", "..", "src", "package.wxs");
            string msi = Path.Combine(work, "Placeholder_" + version + ".msi");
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
            recorder.task = new UpdateTask(IntPtr.Zero, recorder);
            recorder.task.userCanceled = canceledBefore;
            recorder.task.execute();
            string log = Directory.GetFiles(Path.Combine(home, ".dike"), "install_log_*.log").Single();
            return File.ReadAllText(log, new UnicodeEncoding(false, false));
        }

        [Test]
        public void TranslateMsiProductCode_PacksTheGuid()
        {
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
            string mine = Install(Path.Combine(TestContext.CurrentContext.TestDirectory, "..", "..", "..", "..", "src", "package.msi"));

            string log = Execute(new Recorder());

            Assert.That(Installed(), Is.EqualTo(new[] { mine }));
            Assert.That(log, Does.Not.Contain("Removing").And.Contain("Transaction ended. Result: 0"));
        }

        [Test]
        public void Cancel_RollsBack()
        {
            string log = Execute(new Recorder(), true);
            Assert.That(Installed(), Is.Empty);
            Assert.That(log, Does.Contain("Transaction rolled back").And.Contain("Transaction ended. Result: 1"));

            string old = Install(BuildPackage("7.0.5"));
            log = Execute(new Recorder { cancelOn = "Aggiornamento" });
            Assert.That(Installed(), Is.EqualTo(new[] { old }));
            Assert.That(log, Does.Contain("RemoveInstalledProducts: 1602").And.Contain("Transaction rolled back"));
        }
    }
}
