/*
 * Updates an installed Windows Installer product inside one installer transaction, using a package
 * embedded in the program's resources. execute enables verbose MSI logging, begins the transaction
 * and calls _executeTransaction, which finds related installed products by upgrade code.
 * installNewVersion then extracts the package, reads its ProductCode and ProductVersion, removes
 * older or equal versions through RemoveInstalledProducts, and installs with full or silent UI. A
 * nonzero result or an exception rolls everything back. progress receives UpdateTaskStatus
 * reports, and userCanceled is polled by the download loop and by the static MSI callback, which
 * reaches the instance through a GCHandle passed as callback context.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;

namespace DikeUpdaterWin
{
    /// <summary>
    /// Message handed to IProgress.Report; progress is a percentage, 0 when the step has nothing to
    /// measure.
    /// </summary>
    class UpdateTaskStatus {
        public string msg;
        public int progress;

        public UpdateTaskStatus(string msg, int perc)
        {
            this.msg = msg;
            this.progress = perc;
        }
    }

    /// <summary>
    /// Snapshot of one installed product filled by getInstalledProductInfo. version is rebuilt from
    /// only the first three numeric parts, so major, minor and build are always set.
    /// </summary>
    class InstalledProductInfo
    {
        public string productId;
        public string productName;
        public string productCode;
        public string localPackage;
        public string installSource;
        public string packageName;
        public int versionMajor;
        public int versionMinor;
        public int versionPatch;
        public string versionString;
        public Version version;
        /// <summary>
        /// getInstalledProductInfo always overwrites this, and the per-machine query answers true
        /// when it fails.
        /// </summary>
        public bool perMachine = false;
        /// <summary>
        /// version must be set or this throws NullReferenceException; every successful
        /// getInstalledProductInfo call sets it.
        /// </summary>
        public override string ToString()
        {
            return string.Format(
                "productId={0}, productName={1}, productCode={2}, localPackage={3}, installSource={4}, version={5}, perMachine={6}",
                productId, productName, productCode, localPackage, installSource, version.ToString(), perMachine);
        }
    }

    /// <summary>
    /// Logica principale di installazione.
    /// 
    /// 1. Per prima cosa vengono cercati pacchetti MSI installati per quel prodotto,
    ///     tredando TUTTI gli UpgradeCode con MsiEnumRelatedProducts
    /// 2. Una volta recuperate le versioni, queste vengono de-installate.
    ///     Se un pacchetto NON è più presente sull'end-user, ad esempio perché è stato tolto dalla cache
    ///     di Windows Installer, viene scaricato da Internet il pacchetto originale.
    /// 3. Installata l'ultima versione
    /// 
    /// Nel caso si tenti una nuova installazione dalla versione 7.0.2 da dentro il .NET Framework,
    /// il .msi ha bisogno che gli venga passata una property in command line:
    ///     msiexec /i C:\Users\Administrator\.dike\Dike_7.1.0.msi LAUNCH_AFTER_INSTALL=1 MSIINSTALLPERUSER=1 ALLUSERS=2
    /// </summary>
    class UpdateTask {
        /// <summary>
        /// Read without locking by the download loop, RemoveInstalledProducts, _executeTransaction
        /// and MyInstallUIHandler; setting it stops the task at the next of these checks.
        /// </summary>
        public bool userCanceled = false;
        /// <summary>
        /// Passed by ref to MsiSetInternalUI, which writes the previous owner window back into it.
        /// </summary>
        IntPtr parent;
        IProgress<UpdateTaskStatus> progress;
        string dikeHome;
        string downloadedInstallersPath;

        string logPath;
        /// <summary>
        /// Kept static so the delegate stays reachable for as long as msi.dll may hold its function
        /// pointer between MsiSetExternalUI calls.
        /// </summary>
        static MSI.InstallUIHandler installUIHandler = new MSI.InstallUIHandler(MyInstallUIHandler);

        /// <summary>
        /// Only computes paths; the folders are created later by _executeTransaction. The log name
        /// carries the start time to the second, so separate runs write separate logs.
        /// </summary>
        public UpdateTask(IntPtr HWND, IProgress<UpdateTaskStatus> prg) {
            parent = HWND;
            progress = prg;
            dikeHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dike");
            downloadedInstallersPath = Path.Combine(dikeHome, "Installers");
            logPath = Path.Combine(dikeHome, "install_log_" + DateTime.Now.ToString(@"yyyyMMdd_Hmmss") + ".log");
        }

        /// <summary>
        /// Logging is enabled before the transaction so the installer's verbose output also lands
        /// in logPath. Only an exception shows a message box; a nonzero result rolls back with just
        /// a log line.
        /// </summary>
        public void execute()
        {
            IntPtr pTransactionHandle = IntPtr.Zero;
            IntPtr pEventHandle = IntPtr.Zero;
            MSI.MsiEnableLog(MSI.INSTALLLOGMODE.INSTALLLOGMODE_VERBOSE, logPath, MSI.INSTALLLOGATTRIBUTES.INSTALLLOGATTRIBUTES_APPEND);
            // Every MSI removal and install that follows runs inside this transaction until
            // MsiEndTransaction.
            MSI.MsiBeginTransaction("value", 0, out pTransactionHandle, out pEventHandle);
            int result = -1;
            try
            {
                result = _executeTransaction();
            } catch (Exception e)
            {
                // This path returns before the final log line, so its outcome is recorded only by
                // the message logged here.
                MSI.MsiEndTransaction(MSI.TRANSACTION_STATE.MSITRANSACTIONSTATE_ROLLBACK);
                MessageBox.Show("An error occurred: Dike GoSign was not installed", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                log("Transaction failed with error " + e.Message);
                return;
            }
            // Any nonzero value rolls back all removals and installs made in the transaction,
            // whether it is 1 from a cancel or an installer error code.
            if (result != 0)
            {
                MSI.MsiEndTransaction(MSI.TRANSACTION_STATE.MSITRANSACTIONSTATE_ROLLBACK);
            } else
            {
                MSI.MsiEndTransaction(MSI.TRANSACTION_STATE.MSITRANSACTIONSTATE_COMMIT);
            }
            log("Transaction ended. Result: " + result);
        }

        /// <summary>
        /// Returns 0 on success, 1 when the user canceled during the search, and otherwise the code
        /// from the removal or install calls.
        /// </summary>
        public int _executeTransaction()
        {
            // Created before the first log call, because log opens logPath inside dikeHome in
            // append mode and would throw if the folder were missing.
            if (!Directory.Exists(dikeHome))
            {
                Directory.CreateDirectory(dikeHome);
            }

            if (!Directory.Exists(downloadedInstallersPath))
            {
                Directory.CreateDirectory(downloadedInstallersPath);
            }

            log(string.Format("Transaction started. dikeHome={0}", dikeHome));

            List<InstalledProductInfo> productInfos = SearchInstalledProducts();
            if (userCanceled)
            {
                return 1;
            }

            return installNewVersion(productInfos);
        }

        /// <summary>
        /// Calls MsiEnumRelatedProducts with index 0, 1, 2 and so on, reusing one buffer, until a
        /// nonzero code ends the loop; the same exit serves both no-more-items and errors. Products
        /// whose version string lacks three parts are dropped. The list keeps enumeration order,
        /// and installNewVersion later takes its Last() element.
        /// </summary>
        List<InstalledProductInfo> SearchInstalledProducts()
        {
            UpdateTaskStatus status = new UpdateTaskStatus("Ricerca installazioni precedenti", 0);
            progress.Report(status);
            

            string upgradeCode = "{1DD895AC-94CD-4435-A00D-3DCEAC333281}";

            StringBuilder productCode = new StringBuilder(39);
            int index = 0;
            uint result;

            List<InstalledProductInfo> productInfos = new List<InstalledProductInfo>();
            while ((result = MSI.MsiEnumRelatedProducts(upgradeCode, 0, index++, productCode)) == 0)
            {
                string sProductCode = productCode.ToString();

                InstalledProductInfo info = new InstalledProductInfo();
                if(getInstalledProductInfo(sProductCode, info))
                {
                    productInfos.Add(info);
                }
            }
            log("Found " + productInfos.Count + " products");
            return productInfos;
        }

        /// <summary>
        /// Uninstalls, in list order, each product whose version is at or below removeBefore. The
        /// only one skipped is a product whose version and code both equal the new package's.
        /// Example with removeBefore 7.1.0 and code X: 7.0.5 is removed, 7.1.0 with code X is kept,
        /// 7.1.0 with another code is removed, and 7.2.0 is left alone. It stops at the first
        /// nonzero MsiConfigureProduct code, returns 1 on a cancel during download, and returns 0
        /// when all removals succeed.
        /// </summary>
        uint RemoveInstalledProducts(List<InstalledProductInfo> products, Version removeBefore, string myProductCode)
        {
            uint rc;
            foreach (InstalledProductInfo p in products)
            {
                // Remove previuos installation, from the oldest to newest
                if (p.version <= removeBefore)
                {
                    if(p.version == removeBefore && p.productCode == myProductCode)
                    {
                        continue;
                    }

                    log("Removing " + p.ToString());
                    // A missing cached package is fetched back into its install source first; only
                    // a cancel during that download stops the loop here.
                    if (!checkLocalPackagesExists(p))
                    {
                        log("Missing local package for " + p.ToString());
                        tryDownloadMissingPackage(p);
                        if (userCanceled) return 1;
                    }

                    // No UI apart from source-resolution and elevation prompts, so the removal
                    // shows no wizard pages.
                    MSI.MsiSetInternalUI(MSI.INSTALLUILEVEL.INSTALLUILEVEL_NONE | MSI.INSTALLUILEVEL.INSTALLUILEVEL_SOURCERESONLY | MSI.INSTALLUILEVEL.INSTALLUILEVEL_UACONLY, ref parent);
                    // The GCHandle turns this instance into an IntPtr context for the static
                    // callback. It stays allocated until the previous handler is restored, then it
                    // is freed.
                    GCHandle thisObject = GCHandle.Alloc(this);
                    // This filter value equals 1 << 10, the progress bit, so the callback runs on
                    // progress messages and can cancel the removal there.
                    MSI.InstallUIHandler handler = MSI.MsiSetExternalUI(
                            installUIHandler,
                            MSI.INSTALLLOGMODE.INSTALLLOGMODE_PROPERTYDUMP,
                            GCHandle.ToIntPtr(thisObject));
                    // Install level 1 combined with INSTALLSTATE_ABSENT removes the whole product.
                    rc = MSI.MsiConfigureProduct(p.productCode, 1, MSI.INSTALLSTATE.INSTALLSTATE_ABSENT);
                    // The previous handler is restored before the GCHandle is freed, so no later
                    // installer call can reach the callback with a dead context.
                    MSI.MsiSetExternalUI(handler, MSI.INSTALLLOGMODE.INSTALLLOGMODE_INFO, IntPtr.Zero);
                    thisObject.Free();
                    if (rc != 0) return rc;
                }
            }
            return 0; // Success NO restart
        }

        int installNewVersion(List<InstalledProductInfo> foundProducts)
        {
            // The embedded package bytes are written under a fixed name in the installers folder,
            // replacing any copy left by an earlier run.
            byte[] msi = resources.dike;
            progress.Report(new UpdateTaskStatus("Estrazione pacchetto", 0));

            int result = 0;

            string tmpMsiPath = Path.Combine(downloadedInstallersPath, "DikeGoSign.msi");
            File.WriteAllBytes(tmpMsiPath, msi);

            // If the database cannot be opened, both strings are empty and new Version throws;
            // execute catches that and rolls back.
            Tuple<string, string> productCode_version = QueryMsiProductCode(tmpMsiPath);
            string myProductCode = productCode_version.Item1;
            Version myVersion = new Version(productCode_version.Item2);
            string statusMessage = "";
            if (foundProducts.Count > 0)
            {
                statusMessage = "Aggiornamento Dike GoSign in corso. Prego attendere qualche istante";
            } else
            {
                statusMessage = "Installazione Dike GoSign in corso. Prego attendere qualche istante";
            }

            UpdateTaskStatus status = new UpdateTaskStatus(statusMessage, 0);
            progress.Report(status);

            // Nella versione 7.0.2, un bug nella classe UpdateTask.java faceva finta che l'installazione
            // fosse andata a buon fine, quanto invece era stata aperta solo la UI di installazione.
            // La versione 7.0.2 può andare ad aggiornare se stessa in silente ora
            result = (int)RemoveInstalledProducts(foundProducts, myVersion, myProductCode);
            log("RemoveInstalledProducts: " + result);
            if (result != 0)
            {
                return result;
            }
         
          
            // Last() is the last product enumerated, not necessarily one that survived removal.
            // The upgrade branch applies only when that version is above 7.0.2 and below the
            // package's. For example, 7.0.3 to 7.1.0 qualifies, while 7.0.2, or a product at the
            // package's own version, falls to the full-UI install.
            if (foundProducts.Count > 0 && foundProducts.Last().version < myVersion && 
                foundProducts.Last().version > new Version("7.0.2"))
            {
                InstalledProductInfo old = foundProducts.Last();
                log("Updating from " + old.ToString());
                // Per-machine installs go through the full UI; per-user installs run silently
                // under the cancel-aware callback.
                if (old.perMachine)
                {
                    result = doUIFullInstall(result, tmpMsiPath, false);
                }
                else
                {
                    result = doSilentInstall(result, tmpMsiPath);
                }

            } else
            {
                log("Executing fresh install");
                result = doUIFullInstall(result, tmpMsiPath, false);
            }

            return result;
        }

        /// <summary>
        /// The incoming result is overwritten by MsiInstallProduct's code. Every caller passes
        /// false, which gives MSIINSTALLPERUSER=1 with ALLUSERS=2 and asks for a per-user install;
        /// true would leave MSIINSTALLPERUSER empty.
        /// </summary>
        private int doUIFullInstall(int result, string tmpMsiPath, bool defaultScopePerMachine)
        {
            MSI.MsiSetInternalUI(MSI.INSTALLUILEVEL.INSTALLUILEVEL_FULL, ref parent);
            string opts = string.Format("LAUNCH_AFTER_INSTALL=1 MSIINSTALLPERUSER={0} ALLUSERS=2", defaultScopePerMachine ? "" : "1");
            result = MSI.MsiInstallProduct(tmpMsiPath, opts);
            return result;
        }

        /// <summary>
        /// Uses the same UI level and callback bracket as removal, but installs the extracted
        /// package per-user. A cancel through the callback ends the install with the installer's
        /// returned code.
        /// </summary>
        private int doSilentInstall(int result, string tmpMsiPath)
        {
            MSI.MsiSetInternalUI(MSI.INSTALLUILEVEL.INSTALLUILEVEL_NONE | MSI.INSTALLUILEVEL.INSTALLUILEVEL_SOURCERESONLY | MSI.INSTALLUILEVEL.INSTALLUILEVEL_UACONLY, ref parent);
            GCHandle thisObject = GCHandle.Alloc(this);
            MSI.InstallUIHandler handler = MSI.MsiSetExternalUI(
                installUIHandler,
                MSI.INSTALLLOGMODE.INSTALLLOGMODE_PROPERTYDUMP,
                GCHandle.ToIntPtr(thisObject));
            string opts = "LAUNCH_AFTER_INSTALL=1 MSIINSTALLPERUSER=1 ALLUSERS=2";
            result = MSI.MsiInstallProduct(tmpMsiPath, opts);
            MSI.MsiSetExternalUI(handler, MSI.INSTALLLOGMODE.INSTALLLOGMODE_INFO, IntPtr.Zero);
            thisObject.Free();
            return result;
        }

        private bool getInstalledProductInfo(string productCode, InstalledProductInfo p)
        {
            string versionString = getProductInfoProperty(productCode, "VersionString");

            string[] versionParts = versionString.Split('.');
            if (versionParts.Length >= 3)
            {
                int vn = 0;
                if (Int32.TryParse(versionParts.ElementAt(0), out vn)) { p.versionMajor = vn; }
                if (Int32.TryParse(versionParts.ElementAt(1), out vn)) { p.versionMinor = vn; }
                if (Int32.TryParse(versionParts.ElementAt(2), out vn)) { p.versionPatch = vn; }
            } else {
                return false;
            }

            // These lookups return an empty string on failure rather than throwing, so the fields
            // may be empty.
            p.productId = getProductInfoProperty(productCode, "ProductID");
            p.productName = getProductInfoProperty(productCode, "ProductName");
            p.localPackage = getProductInfoProperty(productCode, "LocalPackage");
            p.installSource = getProductInfoProperty(productCode, "InstallSource");
            p.packageName = getProductInfoProperty(productCode, "PackageName");
            p.productCode = productCode;
            p.perMachine = isProductInstalledPerMachine(p.productCode);
            p.versionString = String.Format("{0}.{1}.{2}", p.versionMajor, p.versionMinor, p.versionPatch);
            p.version = new Version(p.versionString);
            return true;
        }

        /// <summary>
        /// An empty localPackage, as left by a failed lookup, makes File.Exists return false and
        /// leads to a download.
        /// </summary>
        bool checkLocalPackagesExists(InstalledProductInfo p)
        {
            return File.Exists(p.localPackage);
        }

        /// <summary>
        /// Downloads the package for p.version from the URL template into the product's recorded
        /// install source folder under its package name; for version 7.0.5, {0} becomes 7.0.5. The
        /// calling thread loops on IsBusy until the download ends or userCanceled is set. A cancel
        /// calls CancelAsync and returns false, and a WebException raised while starting also
        /// returns false.
        /// </summary>
        bool tryDownloadMissingPackage(InstalledProductInfo p)
        {
            string url = string.Format(previousURL, p.version.ToString());
            string destPath = Path.Combine(p.installSource, p.packageName);
            log("Trying to restore MSI into " + destPath);

            if (!Directory.Exists(downloadedInstallersPath))
            {
                Directory.CreateDirectory(downloadedInstallersPath);
            }

            using (WebClient web = new WebClient())
            {
                // Each progress event is forwarded to progress as a status carrying the download
                // percentage.
                web.DownloadProgressChanged += (object s, DownloadProgressChangedEventArgs e) =>
                {
                    string m = string.Format("Download in corso: {0}%", e.ProgressPercentage);
                    UpdateTaskStatus status = new UpdateTaskStatus(m, e.ProgressPercentage);
                    progress.Report(status);
                };
                try
                {
                    web.DownloadFileAsync(new Uri(url), destPath);
                    while (web.IsBusy)
                    {
                        // Wait for user download cancel
                        if (userCanceled)
                        {
                            log("User cancelled download operation");
                            web.CancelAsync();
                            return false;
                        }
                    }
                } catch (WebException e)
                {
                    log("Error downloading MSI file: " + e.Message);
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Answers true whenever MsiIsProductElevated fails, so a product that cannot be queried is
        /// treated as per-machine and takes the full-UI path.
        /// </summary>
        private static bool isProductInstalledPerMachine(string productCode)
        {
            bool isElevated = true;
            uint rc = MSI.MsiIsProductElevated(productCode, out isElevated);
            if (rc == 0)
            {
                return isElevated;
            }
            return true;
        }

        /// <summary>
        /// Values longer than 255 characters do not fit the 256-character buffer and, like any
        /// other failure, come back as an empty string.
        /// </summary>
        private static string getProductInfoProperty(string productCode, string property)
        {
            StringBuilder val = new StringBuilder(256);
            int valLen = 256;
            int rc = MSI.MsiGetProductInfo(productCode, property, val, ref valLen);
            if (rc != 0)
            {
                return "";
            }
            else
            {
                return val.ToString();
            }
        }

        /// <summary>
        /// Recovers the UpdateTask from the GCHandle context and answers each filtered message with
        /// IDOK, or with IDCANCEL once userCanceled is set, which stops the running install or
        /// removal. context is valid only while the caller holds the GCHandle, which is why the
        /// handler is registered only inside that bracket.
        /// </summary>
        static IntPtr MyInstallUIHandler(IntPtr context, MSI.INSTALLMESSAGE messageType, string message)
        {
            GCHandle hThisObject = GCHandle.FromIntPtr(context);
            UpdateTask thisObject = hThisObject.Target as UpdateTask;

            if (thisObject.userCanceled)
            {
                return (IntPtr)2; // return IDCANCEL;
            }
            else
            {
                return (IntPtr)1; // return IDOK
            }
        }

        /// <summary>
        /// Opens the package with IntPtr.Zero, the MSIDBOPEN_READONLY value, reads ProductCode and
        /// ProductVersion, and closes the database. Both strings stay empty if opening fails.
        /// </summary>
        private static Tuple<string, string> QueryMsiProductCode(string msiPkgPath) {
            IntPtr hDb = IntPtr.Zero;
            string productCode = "";
            string productVersion = "";
            if (MSI.MsiOpenDatabase(msiPkgPath, IntPtr.Zero, out hDb) == 0)
            {
                productCode = QueryMsiProperty(hDb, "ProductCode");
                productVersion = QueryMsiProperty(hDb, "ProductVersion");
                MSI.MsiCloseHandle(hDb);
            }
            return new Tuple<string, string>(productCode, productVersion);
        }

        /// <summary>
        /// Binds the query's ? to field 1 of a one-field record holding propName. Each fetched row
        /// overwrites propValue, so the last match wins and no match leaves an empty string. Values
        /// over 128 characters make GetString throw. Every fetched record, the parameter record and
        /// the view handle are closed after use.
        /// </summary>
        private static string QueryMsiProperty(IntPtr hDb, string propName)
        {
            int iRes = 0;
            string propValue = "";
            IntPtr hView = IntPtr.Zero;
            string Query = "SELECT Value FROM Property WHERE Property=?";
            iRes = MSI.MsiDatabaseOpenView(hDb, Query, out hView);
            IntPtr hParams = MSI.MsiCreateRecord(1);
            MSI.MsiRecordSetString(hParams, 1, propName);
            if (iRes == 0 && MSI.MsiViewExecute(hView, hParams) == 0)
            {
                IntPtr hRecord = IntPtr.Zero;
                while (MSI.MsiViewFetch(hView, out hRecord) == 0)
                {
                    propValue = MSI.GetString(hRecord, 1, 128);
                    MSI.MsiCloseHandle(hRecord);
                }
            }
            MSI.MsiCloseHandle(hParams);
            MSI.MsiCloseHandle(hView);
            return propValue;
        }

        /// <summary>
        /// Reopens logPath in append mode on every call and disposes it, so each line reaches the
        /// file at once alongside the installer's own output to the same path. Text is written as
        /// UTF-16 little-endian without a byte-order mark.
        /// </summary>
        private void log(string msg)
        {
            // Using this construct makes sure all data are flushed.
            string line;
            using (FileStream stream = File.Open(logPath, FileMode.Append))
            {
                using (var writer = new StreamWriter(stream, new UnicodeEncoding(false, false)))
                {
                    line = string.Format("[{0}][DikeUpdater] {1}", DateTime.Now.ToString("yyyyMMdd H:mm:s"), msg);
                    writer.WriteLine(line);
                }
            }
        }

        /// <summary>
        /// Taken from the previousURL app setting when present, otherwise from a built-in template;
        /// tryDownloadMissingPackage fills {0} with the product version.
        /// </summary>
        private static string previousURL = System.Configuration.ConfigurationManager.AppSettings["previousURL"] ?? @"https://updates.example/download/msi/Dike_{0}.msi";
    }
}
