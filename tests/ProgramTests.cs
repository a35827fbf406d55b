/*
 * These tests run the built PostInstallAction.exe against a fresh temporary install folder and
 * check the results on disk, in the log, on standard output and in the machine's trusted root
 * certificate store. Each test writes its inputs into that folder, calls Run, and inspects the
 * rewritten AjaxApi.ini, InstallLog.log and the service status file. Run points SERVICES_DIR at
 * the folder's services subfolder, so the ServiceController in stubs reads and writes service
 * status there. The constructor and Dispose both remove the test certificate, so every test starts
 * and ends with it absent from the store.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Xunit;

namespace PostInstallAction.Tests
{
    // Each test starts the built PostInstallAction.exe on a fresh install folder, as the installer does.
    public class ProgramTests : IDisposable
    {
        static readonly string OutputDir = AppDomain.CurrentDomain.BaseDirectory;
        static readonly X509Certificate2 TestCertificate = new X509Certificate2(Path.Combine(OutputDir, "cert.crt"));
        /// <summary>
        /// A random name gives each test instance its own folder. The trailing separator lets paths
        /// be built by plain concatenation, as in InstallDir + "cert.crt".
        /// </summary>
        readonly string InstallDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
        /// <summary>
        /// ServiceController takes the file name as the service name and the file text as the
        /// status, so this file holds the status of the service DCCAjaxApi.
        /// </summary>
        string ServiceFile => InstallDir + "services" + Path.DirectorySeparatorChar + "DCCAjaxApi";

        public ProgramTests()
        {
            Directory.CreateDirectory(InstallDir);
            // This clears a copy left by an earlier aborted run, which would otherwise make
            // StoreHoldsTestCertificate return true.
            RemoveTestCertificate();
        }

        public void Dispose()
        {
            RemoveTestCertificate();
            Directory.Delete(InstallDir, true);
        }

        [Fact]
        public void RewritesIniInstallsCertificateAndLogsEachStep()
        {
            File.Copy(Path.Combine(OutputDir, "cert.crt"), InstallDir + "cert.crt");
            WriteIni();

            Run();

            // The commented-out UseSSL line is enabled and set to true, and both paths now point
            // into the install folder. The other lines come back unchanged.
            Assert.Equal(new[] { "[Server]", "UseSSL=true", "Certificate=" + InstallDir + "cert.crt", "PrivateKey= " + InstallDir + "cert.key", "Port=8080" },
                File.ReadAllLines(InstallDir + "AjaxApi.ini"));
            Assert.True(StoreHoldsTestCertificate());
            // Take(5) checks the first five log steps and their order.
            Assert.Equal(new[] { "Updating ini file.", "Done updating ini file.", "Installing certificate...", "Done installing certificate.", "Restarting AJAX API Service..." },
                LogSteps().Take(5));

            // An uncommented value is turned on too, and text after it is kept.
            WriteIni("UseSSL=False ; 0 = off, 1 = on");
            Run();
            // Index 1 is the UseSSL line.
            Assert.Equal("UseSSL=true ; 0 = off, 1 = on", File.ReadAllLines(InstallDir + "AjaxApi.ini")[1]);
        }

        [Fact]
        public void MissingCertificateIsReportedAfterIniRewriteAndRunGoesOn()
        {
            WriteIni();

            string output = Run();

            Assert.Contains("UseSSL=true", File.ReadAllLines(InstallDir + "AjaxApi.ini"));
            Assert.Contains("Error during certificate install", output);
            // The error does not end the run; it still reaches the service restart step.
            Assert.Contains("Restarting AJAX API Service...", LogSteps());
        }

        [Fact]
        public void WithoutIniNoCertificateIsInstalledAndRunGoesOn()
        {
            File.Copy(Path.Combine(OutputDir, "cert.crt"), InstallDir + "cert.crt");

            Run();

            Assert.False(StoreHoldsTestCertificate());
            // With no ini file, the restart step comes right after the ini step, with no
            // certificate steps between them.
            Assert.Equal(new[] { "Updating ini file.", "Restarting AJAX API Service..." }, LogSteps().Take(2));
        }

        [Fact]
        public void RunningServiceIsStoppedAndStartedAgain()
        {
            WriteService("Running");

            string output = Run();

            Assert.Contains("Stopping", output);
            Assert.Contains("started successfully", output);
            // Start writes Running.ToString(), so the file ends up holding "Running".
            Assert.Equal("Running", File.ReadAllText(ServiceFile));
        }

        [Fact]
        public void StoppedServiceIsStartedPausedIsLeftMissingIsReported()
        {
            WriteService("Stopped");
            Assert.Contains("started successfully", Run());
            Assert.Equal("Running", File.ReadAllText(ServiceFile));

            WriteService("Paused");
            string output = Run();
            // A Paused service is neither started nor reported missing, and its file is left as it
            // was.
            Assert.DoesNotContain("Starting", output);
            Assert.DoesNotContain("does not exist", output);
            Assert.Equal("Paused", File.ReadAllText(ServiceFile));

            // Another service beside it does not count.
            File.Move(ServiceFile, ServiceFile + "Other");
            // After the move, the services folder holds only DCCAjaxApiOther, so DCCAjaxApi is
            // reported as missing.
            Assert.Contains("does not exist on this machine", Run());
        }

        void WriteService(string status)
        {
            // The services folder exists only in tests that call this method. Without it,
            // GetServices returns an empty array.
            Directory.CreateDirectory(Path.GetDirectoryName(ServiceFile));
            File.WriteAllText(ServiceFile, status);
        }

        void WriteIni(string useSslLine = ";UseSSL=false")
        {
            File.WriteAllLines(InstallDir + "AjaxApi.ini", new[] { "[Server]", useSslLine, @"Certificate=C:\old\server.crt", @"PrivateKey=C:\old\server.key", "Port=8080" });
        }

        // Starts the program with standard input closed, so that the 'Press enter' pause returns at once.
        string Run()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(OutputDir, "PostInstallAction.exe"), "INSTALLDIR=" + InstallDir)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = InstallDir
            };
            // ServiceController reads this variable to find the folder that holds the service
            // files.
            startInfo.EnvironmentVariables["SERVICES_DIR"] = Path.GetDirectoryName(ServiceFile);
            using (Process process = Process.Start(startInfo))
            {
                process.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a full output pipe cannot block
                // the child process while the test waits on it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        // The log's lines without their timestamps; a line without one comes back empty.
        string[] LogSteps()
        {
            // This matches lines of the form "dddd.dd.dd dd:dd:dd.ddd : text" and keeps only the
            // text after " : ".
            return File.ReadAllLines(InstallDir + "InstallLog.log")
                .Select(line => Regex.Match(line, @"^\d{4}\.\d{2}\.\d{2} \d{2}:\d{2}:\d{2}\.\d{3} : (.*)$").Groups[1].Value)
                .ToArray();
        }

        static bool StoreHoldsTestCertificate()
        {
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                // Passing false for validOnly counts the certificate even when its chain does not
                // validate.
                return store.Certificates.Find(X509FindType.FindByThumbprint, TestCertificate.Thumbprint, false).Count > 0;
            }
            finally
            {
                store.Close();
            }
        }

        static void RemoveTestCertificate()
        {
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(TestCertificate);
            store.Close();
        }
    }
}
