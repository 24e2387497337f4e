/*
 * Runs an update package: it parses the command line into switches and pass-through parameters,
 * opens the log, calls SecurityHelpers.ManageCertificate on its own assembly, checks that the
 * security catalog exists and has a Valid certificate status, checks the package folder against
 * that catalog, and then runs the first install script found, passing it the pass-through
 * parameters. When a check fails, the program writes an error, shows a message box if GUI mode is
 * on, and exits with that check's own code. NORROTOConfiguration is the shared state: the argument
 * parser writes the log path, the timeout and the GUI flag into it, and every ManageCertificate
 * call receives cert_res by reference.
 */
namespace NORROTO
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Forms;
    using Utilities;

    class Program
    {
        static void Main()
        {
            #region Local variable definition
            // Holds the result of the catalog content check, which decides whether the install
            // script is looked up at all.
            bool HP_certTrust = false;
            // Starts at 0x9d, which is also the code set when an exception is caught; a run that
            // reaches the script replaces it with the script's exit code.
            int v_rc = 0x9d;
            string v_msg = string.Empty;
            // The command line is lower-cased once here, so switch matching ignores case, but
            // every token is passed on in lower case, including the /log path and the parameters
            // given to the install script.
            string v_cmdline = Environment.CommandLine.ToLower();
            List<string> v_args_list = new List<string>();
            List<string> v_params_list = new List<string>();
            #endregion

            #region Parse NORROTO Arguments
            // Arguments are parsed before the log and the banner, because /log, /timeout and /d
            // write into NORROTOConfiguration and the banner below prints those values.
            ArgumentsHelpers.CollectArguments(v_cmdline, ref v_args_list);
            ArgumentsHelpers.ParseArguments(v_args_list, ref v_params_list);
            #endregion

            #region Manage NORROTO Log
            LogHelpers.ConfigureLogFile();
            LogHelpers.EnableLogFile();
            #endregion
            
            #region Print NORROTO Process Start
            v_msg = $@"==================== IXVEVO Update Package Start : {DateTime.Now:yyyy-MM-dd HH:mm:ss} ====================";
            Console.WriteLine(v_msg);
            v_msg = $" - LogPath : {NORROTOConfiguration.NORROTO_LogFile}\n - GUIMode : {NORROTOConfiguration.NORROTO_GUImode}\n - Timeout : {NORROTOConfiguration.NORROTO_Timeout}";
            if (v_params_list.Count > 0)
            {
                foreach (var v_parameter in v_params_list)
                {
                    v_msg += "\n - Parameter : " + v_parameter;
                }
            }
            Console.WriteLine(v_msg);
            #endregion

            try
            {
                #region Manage Certificate as Trusted
                // This path to the running executable is what ManageCertificate receives, both
                // here and on each later exit path.
                string v_NORROTO_AssemblyPath = Assembly.GetExecutingAssembly().Location;
                v_msg = $@"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][ACT] Manage Certificate for IXVEVO Signature";
                Console.WriteLine(v_msg);
                // If this first call fails, the process exits with 134 before any catalog work,
                // and unlike the later failure paths it does not call ManageCertificate again.
                if (!SecurityHelpers.ManageCertificate(v_NORROTO_AssemblyPath, ref NORROTOConfiguration.cert_res))
                {
                    v_msg = $@"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][ERR] The Certificate of NORROTO is invalid";
                    Console.WriteLine(v_msg);

                    LogHelpers.CloseLogFile();
                    if (NORROTOConfiguration.NORROTO_GUImode)
                    {
                        v_msg = "ERROR : The IXVEVO Update Package is invalid or corrupted";
                        MessageBox.Show(v_msg, NORROTOConfiguration.NORROTO_Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                    v_rc = 134;
                    Environment.Exit(v_rc);
                }
                #endregion

                #region Validate the Certificate Status on IXVEVO Security Catalog File
                v_msg = $@"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][ACT] Validate Certificate Status on Security Catalog";
                Console.WriteLine(v_msg);
                // The catalog's presence is checked first, so a missing file exits with code 2 and
                // ValidateCertificate is never run on it.
                if (!File.Exists(NORROTOConfiguration.NORROTO_Catalog))
                {
                    v_msg = $@"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][ERR] Security Catalog - {Path.GetFileName(NORROTOConfiguration.NORROTO_Catalog)} is not found";
                    Console.WriteLine(v_msg);

                    // Environment.Exit called inside try ends the process without running the
                    // finally block, so this path and the ones after it repeat the
                    // ManageCertificate call and close the log themselves.
                    SecurityHelpers.ManageCertificate(v_NORROTO_AssemblyPath, ref NORROTOConfiguration.cert_res);
                    LogHelpers.CloseLogFile();
                    if (NORROTOConfiguration.NORROTO_GUImode)
                    {
                        v_msg = "ERROR : The Security Catalog of this Package is not found";
                        MessageBox.Show(v_msg, NORROTOConfiguration.NORROTO_Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                    Environment.Exit(2);
                }

                // Only the Valid status lets the run continue; any other ValidateCertStatus value
                // exits with 134, the same code as a failed certificate setup.
                var v_certstatus = SecurityHelpers.ValidateCertificate(NORROTOConfiguration.NORROTO_Catalog);
                v_msg = $@"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][INF] Certificate Status on Security Catalog : {Enum.GetName(typeof(SecurityHelpers.ValidateCertStatus), v_certstatus)}";
                Console.WriteLine(v_msg);
                if (v_certstatus != SecurityHelpers.ValidateCertStatus.Valid)
                {
                    SecurityHelpers.ManageCertificate(v_NORROTO_AssemblyPath, ref NORROTOConfiguration.cert_res);
                    LogHelpers.CloseLogFile();
                    if (NORROTOConfiguration.NORROTO_GUImode)
                    {
                        v_msg = "ERROR : The Security Catalog of this Package is invalid";
                        MessageBox.Show(v_msg, NORROTOConfiguration.NORROTO_Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                    Environment.Exit(134);
                }
                #endregion

                #region Validate the Package Content by Hash from Security Catalog File
                v_msg = $@"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][ACT] Validate Package Content Integrity by Security Catalog";
                Console.WriteLine(v_msg);
                // Checks the package folder's content against the catalog, leaving
                // NORROTO_excludedFiles out of the check; a false result exits with 0x68.
                HP_certTrust = CatalogHelpers.ValidateCatalog(NORROTOConfiguration.NORROTO_Folder, NORROTOConfiguration.NORROTO_Catalog, NORROTOConfiguration.NORROTO_excludedFiles);

                v_msg = $@"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][INF] Package Content : {((HP_certTrust) ? "Valid" : "Invalid")}";
                Console.WriteLine(v_msg);

                if (!HP_certTrust)
                {
                    SecurityHelpers.ManageCertificate(v_NORROTO_AssemblyPath, ref NORROTOConfiguration.cert_res);
                    LogHelpers.CloseLogFile();
                    if (NORROTOConfiguration.NORROTO_GUImode)
                    {
                        v_msg = "ERROR : The content of this Update Package is invalid";
                        MessageBox.Show(v_msg, NORROTOConfiguration.NORROTO_Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    Environment.Exit(0x68);
                }
                #endregion
                
                #region Search and execute Installer Batch file in IXVEVO Update Package
                v_msg = $@"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][ACT] Lookup for Install Script to execute";
                Console.WriteLine(v_msg);
                // Script names are tried in the order of NORROTO_Installscripts, each joined to
                // the package folder, and the first that exists on disk wins; with names a.bat and
                // b.bat and only b.bat present, b.bat runs. FirstOrDefault yields null when none
                // exists.
                var v_installerbat = (from script in NORROTOConfiguration.NORROTO_Installscripts
                                      select Path.Combine(NORROTOConfiguration.NORROTO_Folder, script))
                                    .FirstOrDefault(File.Exists);
                // No script found exits with 2, the same code as a missing catalog.
                if (string.IsNullOrEmpty(v_installerbat))
                {
                    v_msg = $@"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][ERR] No supported install scripts are found";
                    Console.WriteLine(v_msg);

                    SecurityHelpers.ManageCertificate(v_NORROTO_AssemblyPath, ref NORROTOConfiguration.cert_res);
                    LogHelpers.CloseLogFile();
                    if (NORROTOConfiguration.NORROTO_GUImode)
                    {
                        v_msg = "ERROR : No supported install scripts are found";
                        MessageBox.Show(v_msg, NORROTOConfiguration.NORROTO_Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    Environment.Exit(0x02);
                }

                v_msg = $@"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][ACT] Execute Install Script";     
                Console.WriteLine(v_msg);
                // Only the parameters left after switch parsing reach the script, and its exit
                // code becomes the process exit code through the finally block.
                v_rc = NORROTOHelpers.ExecuteInstaller(v_installerbat, v_params_list);

                v_msg = $@"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][INF] Execute Install Script with ExitCode - {v_rc}";
                Console.WriteLine(v_msg);
                #endregion
            }
            catch (Exception ex)
            {
                // ex.ToString() includes the stack trace, and resetting the code to 0x9d makes any
                // caught exception report failure.
                v_msg = $@"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][ERR] Exception {ex.ToString()} is caught";
                v_rc = 0x9d;

                Console.WriteLine(v_msg);
            }
            finally
            {
                #region Revert the state of Certificate when NORROTO exit
                v_msg = $@"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][ACT] Manage Certificate for IXVEVO Signature";
                Console.WriteLine(v_msg);

                // Reached after a normal run or a caught exception; the failure paths above have
                // already exited after doing their own cleanup.
                SecurityHelpers.ManageCertificate(Assembly.GetExecutingAssembly().Location, ref NORROTOConfiguration.cert_res);
                LogHelpers.CloseLogFile();

                // The process exits here rather than returning from Main, so whichever code was
                // set above becomes the exit code.
                Environment.Exit(v_rc);
                #endregion
            }
        }
    }
}
