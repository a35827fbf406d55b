/*
 * Runs as a post-install step: it takes an install directory from the first argument, rewrites
 * AjaxApi.ini in that directory to enable SSL and point the certificate and key settings at files
 * there, adds that certificate to the local machine's trusted root store, and then restarts the
 * DCCAjaxApi Windows service. InstalledDir is shared static state set once in Main and prefixed to
 * every file path, including the log. The certificate is installed only after the ini rewrite
 * succeeds, while the service restart runs either way. Each step catches its own exceptions, logs
 * them and shows them, and error messages wait for input.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace PostInstallAction
{
    class Program
    {
        /// <summary>
        /// File names are appended directly, so the value must end with a path separator; "C:\App\"
        /// gives "C:\App\AjaxApi.ini".
        /// </summary>
        static string InstalledDir;

        static void Main(string[] args)
        {
            if (args != null && args.Length != 0) {
                // Keeps the text between the first and second '=' of the first argument, so
                // "INSTALLDIR=C:\App\" yields "C:\App\". An argument with no '=' makes the [1]
                // index throw here, outside any try block.
                InstalledDir = args[0].Split('=')[1];
                TurnSSLOnAndUpdateCertAndKeyPath();
                RestartAjaxApiService();
            }
        }

        static void TurnSSLOnAndUpdateCertAndKeyPath()
        {
            try
            {
                LogInfo("Updating ini file.");
                string iniFile = InstalledDir + "AjaxApi.ini";
                if (File.Exists(iniFile))
                {
                    string text = File.ReadAllText(iniFile);

                    //replace UseSSL's value: true or false with true.
                    text = Regex.Replace(text, @";?.*?UseSSL.*?=.*?(true|false)", "UseSSL=true", RegexOptions.IgnoreCase);

                    //replace Certificate=******.crt with Certificate=.....................\cert.crt
                    text = Regex.Replace(text, "Certificate.+\\.crt", String.Concat("Certificate=", InstalledDir, "cert.crt"), RegexOptions.IgnoreCase);

                    // The greedy ".+" runs to the last ".key" on the line, so the whole value is
                    // replaced. The Certificate replacement above works the same way with ".crt".
                    text = Regex.Replace(text, "PrivateKey.+\\.key", String.Concat("PrivateKey= ", InstalledDir, "cert.key"), RegexOptions.IgnoreCase);

                    // Overwrites the file with the full edited text.
                    File.WriteAllText(iniFile, text);
                    DisplayInfoMessage("Done updating ini file.");

                    // Runs only when the ini exists and was rewritten. A missing ini skips both
                    // steps without any message.
                    InstallCert();
                }
            }
            catch (Exception ex)
            {
                DisplayErrorMessage("Error during ini file update : " + ex.Message);
            }
        }

        static void InstallCert()
        {
            try
            {
                LogInfo("Installing certificate...");
                string certificatePath = InstalledDir + "cert.crt";
                // Writing to the LocalMachine Root store needs administrative rights; a failure is
                // reported by the catch below.
                X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                // Loads the same cert.crt path that was just written into the ini.
                store.Add(new X509Certificate2(X509Certificate.CreateFromCertFile(certificatePath)));
                store.Close();
                DisplayInfoMessage("Done installing certificate.");
            }
            catch(Exception ex)
            {
                LogInfo("Error installing certificate : " + ex.Message);
                DisplayErrorMessage("Error during certificate install : " + ex.Message);
            }
        }

        static void RestartAjaxApiService()
        {
            try
            {
                LogInfo("Restarting AJAX API Service...");
                if (ServiceExists("DCCAjaxApi"))
                {
                    ServiceController controller = new ServiceController("DCCAjaxApi");
                    // Only the Running and Stopped states are handled; any pending state leaves
                    // the service as it is, with no message.
                    if (controller.Status == ServiceControllerStatus.Running)
                    {
                        try
                        {
                            DisplayInfoMessage("Stopping Contoso Ajax API Service...");
                            controller.Stop();
                        }
                        catch(Exception ex)
                        {
                            // When Stop throws with an inner exception, it tries Start and
                            // returns. Otherwise control falls through to the wait below.
                            if((ex != null) && (ex.InnerException != null))
                            {
                                DisplayInfoMessage("Starting Contoso Ajax API Service...");
                                controller.Start();
                                DisplayInfoMessage("Contoso Ajax API Service started successfully!");
                                return;
                            }
                        }
                        // If the service is not Stopped within 5 seconds, this throws, and the
                        // outer catch asks for a manual restart.
                        controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(5000));
                        DisplayInfoMessage("Starting Contoso Ajax API Service....");
                        controller.Start();
                        DisplayInfoMessage("Contoso Ajax API Service started successfully!");
                    }
                    else if (controller.Status == ServiceControllerStatus.Stopped)
                    {
                        DisplayInfoMessage("Starting Contoso AJAX API Service...");
                        controller.Start();
                        DisplayInfoMessage("AJAX API Service started successfully...");
                    }
                }
                else
                {
                    DisplayErrorMessage("Contoso Ajax API service does not exist on this machine.");
                }
            }
            catch (Exception ex)
            {
                DisplayErrorMessage("Error restarting Contoso Ajax API Service.\r\n"+ ex.Message + "\r\nPlease restart manually.");
            }
        }

        static bool ServiceExists(string ServiceName)
        {
            // Compares service names with an ordinal, case-sensitive Equals.
            return ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals(ServiceName));
        }

        static void DisplayErrorMessage(string message)
        {
            LogInfo(message);
            Console.WriteLine(message);
            Console.WriteLine("\r\nPress enter to continue...");
            // Blocks until input arrives so the error stays visible.
            Console.Read();
        }

        static void DisplayInfoMessage(string message)
        {
            LogInfo(message);
            Console.WriteLine(message);
        }

        static void LogInfo(string text)
        {
            // Opens the log in append mode on every call. Before Main sets InstalledDir, the null
            // concatenates as empty, so the log is written in the working directory.
            using (StreamWriter outputFile = new StreamWriter(InstalledDir + "InstallLog.log", true))
            {
                string timestamp = DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss.fff");
                outputFile.WriteLine(timestamp + " : " + text);
            }
        }
    }
}
