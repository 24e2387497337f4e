/*
 * Runs a post-install script through cmd.exe and waits for it, with an optional timeout. When the
 * timeout passes it ends the script's whole process tree. It returns the script's exit code, or
 * 0x9d (157) when anything throws. In GUI mode a small dialog runs on a separate task, showing
 * either a marquee or, when the XML progress config loads and passes its checks, a block bar that
 * advances as listed flag files appear. NORROTOConfiguration.installscriptPID links the two paths:
 * the Exited handler clears it before closing the dialog, so only a close by the user, with the ID
 * still set, ends the script and the program with 0x9d.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Timer = System.Windows.Forms.Timer;

namespace NORROTO.Utilities
{
    internal class NORROTOHelpers
    {
        /// <summary>
        /// Win32 MessageBoxTimeout from user32 shows a message box that closes by itself after the
        /// given number of milliseconds; its type argument takes flags such as MB_OK and MB_YesNo
        /// below.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int MessageBoxTimeout(IntPtr hWnd, String text, string caption, uint type, Int16 wLanguageId, Int32 milliseconds);

        /// <summary>
        /// Win32 message box return codes: IDOK is 1 and each following name is one more, up to
        /// IDCONTINUE at 11; IDTIMEOUT is returned when a timed box closes on its own.
        /// </summary>
        public enum MessageBoxResult
        {
            IDOK = 1,
            IDCANCEL,
            IDABORT,
            IDRETRY,
            IDIGNORE,
            IDYES,
            IDNO,
            IDCLOSE,
            IDHELP,
            IDTRYAGAIN,
            IDCONTINUE,
            IDTIMEOUT = 32000
        }

        /// <summary>
        /// Message box type flags: 0 shows only an OK button, 4 shows Yes and No.
        /// </summary>
        public const int MB_OK = 0x000000;
        public const int MB_YesNo = 0x000004;

        /// <summary>
        /// Progress state shared by the GUI methods: LoadProgressConfig fills it through ref
        /// arguments, InitializeGUI and SetupBlockProgressBar read it, and UpdateProgress removes
        /// each flag path from the list once its file is found. progressbarStyle is true only when
        /// the config loaded and passed its checks.
        /// </summary>
        static bool progressbarStyle = false;
        static int progressbarStage = 0;
        static string progressbarTitle = String.Empty;
        static List<string> progressbarChkFlgs = new List<string>();

        /// <summary>
        /// This function is used for executing NORROTO's postinstall
        /// </summary>
        /// <param name="installScript">NORROTO Postinstall path, it could be powershell/bat/cmd</param>
        /// <param name="params_List">NORROTO Postisntall parameter</param>
        /// <returns>Return Postinstall exit code, it could be decimal/hexadecimal number. If failed to complete operation, 0x9d(157 decimal) will be returned. </returns>
        public static int ExecuteInstaller(string installScript, List<string> params_List)
        {
            // 157 is the result whenever the script's exit code cannot be read, including after
            // any exception below.
            int returncode = 0x9d;
            string _funName = MethodBase.GetCurrentMethod().Name;

            // Set current working directory to the NORROTO folder.
            Directory.SetCurrentDirectory(NORROTOConfiguration.NORROTO_Folder);

            // The working directory is set before this try, so a failure there reaches the caller
            // instead of becoming 0x9d.
            try
            {
                using (Process installProcess = new Process())
                {
                    // CreateNoWindow only takes effect with UseShellExecute false, so the script
                    // runs hidden under cmd.exe.
                    installProcess.StartInfo.UseShellExecute = false;
                    installProcess.StartInfo.FileName = Environment.ExpandEnvironmentVariables("%WINDIR%\\System32\\cmd.exe");
                    installProcess.StartInfo.CreateNoWindow = true;
                    installProcess.StartInfo.Arguments = BuildArguments(installScript, params_List);

                    // The GUI is set up before the process starts so its Exited handler is
                    // attached before the script can end; the silent flag file turns the GUI off
                    // even when GUI mode is configured.
                    if (NORROTOConfiguration.NORROTO_GUImode == true && !File.Exists(NORROTOConfiguration.NORROTO_SilentFlg))
                    {
                        SetupGUIMode(installProcess);
                    }

                    Console.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}][INF][{1}] Execute Info : {2} {3}", DateTime.Now, _funName, installProcess.StartInfo.FileName, installProcess.StartInfo.Arguments));
                    Console.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}][INF][{1}] Execution Timeout :{2}", DateTime.Now, _funName, NORROTOConfiguration.NORROTO_Timeout));
                    Console.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}][INF][{1}] Execution Start Time : {2:yyyy-MM-dd HH:mm:ss}", DateTime.Now, _funName, DateTime.Now));

                    installProcess.Start();

                    // Kept so that closing the dialog by hand can end the script's process tree;
                    // the Exited handler resets it to 0.
                    NORROTOConfiguration.installscriptPID = installProcess.Id;

                    // A timeout of 0 means wait with no limit; otherwise the value is passed to
                    // WaitForExit as milliseconds.
                    if (NORROTOConfiguration.NORROTO_Timeout == 0)
                    {
                        installProcess.WaitForExit();
                    }
                    else
                    {
                        installProcess.WaitForExit((int)NORROTOConfiguration.NORROTO_Timeout);
                    }

                    // Still running here means the timed wait ran out. The whole tree is ended so
                    // child processes started by the script go too, and the wait with no limit
                    // then lets ExitCode be read. If ending it throws, the error is logged and
                    // reading ExitCode below may throw into the outer catch, giving 0x9d.
                    if (!installProcess.HasExited)
                    {
                        try
                        {
                            KillProcessTree(installProcess.Id);
                            installProcess.WaitForExit();
                        }
                        catch (Exception ke)
                        {
                            Console.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}][ERR][{1}] Exception {2} is caughgt", DateTime.Now, _funName, ke.ToString()));
                        }
                    }

                    Console.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}][INF][{1}] Execution Exit Time : {2:yyyy-MM-dd HH:mm:ss}", DateTime.Now, _funName, installProcess.ExitTime));
                    Console.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}][INF][{1}] Execution Exit Code : {2}", DateTime.Now, _funName, installProcess.ExitCode));

                    returncode = installProcess.ExitCode;
                }
            }
            catch (Exception e)
            {
                returncode = 0x9d;
                Console.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}][ERR][{1}] Exception {2} is caughgt", DateTime.Now, _funName, e.ToString()));
            }

            return returncode;
        }

        /// <summary>
        /// This function is used for building NORROTO's postinstall arguments
        /// </summary>
        /// <param name="installScript">NORROTO Postinstall file path</param>
        /// <param name="params_list">NORROTO Postinstall parameters</param>
        private static string BuildArguments(string installScript, List<string> params_list)
        {
            // Example: script C:\pkg\post.cmd with parameters -q and 1 gives /c "C:\pkg\post.cmd"
            // -q 1. Only the script path is quoted; each parameter is joined as is, so a parameter
            // holding spaces must carry its own quotes.
            if (params_list == null || params_list.Count == 0)
            {
                return $"/c \"{installScript}\"";
            }
            else
            {
                return $"/c \"{installScript}\" {string.Join(" ", params_list)}";
            }
        }


        /// <summary>
        /// This function is used for starting NORROTO GUI thread
        /// </summary>
        /// <param name="process">NORROTO Postinstall process, whose exit ends the GUI</param>
        private static void SetupGUIMode(Process process)
        {
            string _msg = String.Empty;
            string _funName = MethodBase.GetCurrentMethod().Name;

            // Without the config file the progress fields keep their defaults and the dialog shows
            // a marquee bar.
            if (File.Exists(NORROTOConfiguration.NORROTO_Config))
            {
                progressbarStyle = LoadProgressConfig(ref progressbarStage, ref progressbarTitle, ref progressbarChkFlgs);
            }

            System.Windows.Forms.Form NORROTO_Form = new System.Windows.Forms.Form();

            Application.EnableVisualStyles();
            InitializeGUI(ref NORROTO_Form);

            CancellationTokenSource cancelManager = new CancellationTokenSource();
            // The dialog runs modally on its own task thread so ExecuteInstaller can go on to
            // start and wait for the process.
            Task progressExec = new Task(() =>
            {
                try
                {
                    // Thread.CurrentThread is read when the delegate is made, here inside the
                    // task, so cancelling aborts this GUI thread while it sits in ShowDialog.
                    CancellationTokenRegistration cancelRegistration = cancelManager.Token.Register(Thread.CurrentThread.Abort);
                    using (cancelRegistration)
                    {
                        _msg = string.Format("[{0:yyyy-MM-dd HH:mm:ss}][INF][{1}] NORROTO GUI Mode Start ...", DateTime.Now, _funName);
                        Console.WriteLine(_msg);
                        NORROTO_Form.ShowDialog();
                    }
                }
                catch (ThreadAbortException)
                {
                    // Closing the form raises FormClosed, and HandleFormClosed returns at once
                    // because the Exited handler has already cleared installscriptPID.
                    _msg = string.Format("[{0:yyyy-MM-dd HH:mm:ss}][INF][{1}] NORROTO GUI Mode End ...", DateTime.Now, _funName);
                    Console.WriteLine(_msg);
                    NORROTO_Form.Close();
                    NORROTO_Form.Dispose();
                    return;
                }
            }, cancelManager.Token);
            process.EnableRaisingEvents = true;
            // The ID is cleared before cancelling so the form close that follows is not taken for
            // a close by the user, which would end the program with 0x9d; the handler then sleeps
            // three seconds before returning.
            process.Exited += (sender, eventArgs) =>
            {
                NORROTOConfiguration.installscriptPID = 0;
                cancelManager.Cancel();
                Thread.Sleep(3000);
            };
            // Started only after the Exited handler is attached; ExecuteInstaller starts the
            // process after this method returns.
            progressExec.Start();
        }

        /// <summary>
        /// This function is used for initializing NORROTO GUI. It includes creating Progress Bar, creating Label, and set default timer's setting.
        /// </summary>
        private static void InitializeGUI(ref System.Windows.Forms.Form NORROTO_Form)
        {
            // The config title is used only when block mode loaded and the title is not empty;
            // otherwise the configured caption is shown.
            NORROTO_Form.Text = !string.IsNullOrEmpty(progressbarTitle) && progressbarStyle ? progressbarTitle : NORROTOConfiguration.NORROTO_Caption;
            NORROTO_Form.AutoSize = false;
            NORROTO_Form.FormBorderStyle = FormBorderStyle.FixedDialog;
            NORROTO_Form.Size = new Size(450, 150);
            NORROTO_Form.BackColor = SystemColors.WindowFrame;
            NORROTO_Form.StartPosition = FormStartPosition.CenterScreen;
            NORROTO_Form.MaximizeBox = false;
            // Every close reaches HandleFormClosed, whether from the user or from the abort path
            // in SetupGUIMode.
            NORROTO_Form.FormClosed += (sender,eventargs) => HandleFormClosed();

            System.Windows.Forms.ProgressBar NORROTO_ProgressBar = CreateProgressBar();
            NORROTO_Form.Controls.Add(NORROTO_ProgressBar);

            // Block mode needs the loaded config and a non-zero stage count; otherwise the bar
            // just animates.
            if (progressbarStyle && progressbarStage != 0)
            {
                SetupBlockProgressBar(NORROTO_ProgressBar, NORROTO_Form);
            }
            else
            {
                NORROTO_ProgressBar.Style = ProgressBarStyle.Marquee;
            }

            System.Windows.Forms.Label NORROTO_Label = CreateLabel();
            NORROTO_Form.Controls.Add(NORROTO_Label);
        }
        private static void HandleFormClosed()
        {
            string _funName = MethodBase.GetCurrentMethod().Name;
            // The window also closes when the install script has ended: ExecuteInstaller then hands back its exit code
            if (NORROTOConfiguration.installscriptPID == 0) return;
            // From here the window was closed while the script still runs. The certificate is
            // handled and the log file closed first, so later messages go to standard output. The
            // script's tree is then ended, and the program exits with 0x9d instead of returning to
            // ExecuteInstaller.
            Console.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}][INF][{1}] NORROTO GUI Closed", DateTime.Now, _funName));
            Console.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}][ACT][{1}] Manage Certificate for IXVEVO Signature", DateTime.Now, _funName));
            SecurityHelpers.ManageCertificate(Assembly.GetExecutingAssembly().Location, ref NORROTOConfiguration.cert_res);
            LogHelpers.CloseLogFile();
            if (NORROTOConfiguration.installscriptPID != 0)
            {
                try
                {
                    // GetProcessById throws when the process has already gone; the empty catch
                    // lets the exit below happen anyway.
                    using (Process installscript = Process.GetProcessById(NORROTOConfiguration.installscriptPID))
                    {
                        KillProcessTree(installscript.Id);
                        installscript?.WaitForExit();
                        installscript?.Close();
                    }
                }
                catch (Exception) {}
            }

            Environment.Exit(0x9d);
        }
        /// <summary>
        /// This function is used for ending NORROTO's postinstall together with every process it started
        /// </summary>
        /// <param name="processId">NORROTO Postinstall process ID</param>
        private static void KillProcessTree(int processId)
        {
            // taskkill /T ends the process and every child it started, and /F forces them to end;
            // the call waits for taskkill to finish but does not check its exit code.
            ProcessStartInfo taskkill = new ProcessStartInfo(Environment.ExpandEnvironmentVariables("%WINDIR%\\System32\\taskkill.exe"), $"/PID {processId} /T /F")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (Process killProcess = Process.Start(taskkill))
            {
                killProcess.WaitForExit();
            }
        }
        private static ProgressBar CreateProgressBar()
        {
            // The bar runs from 0 to 110 and starts at 10, so 10 is the empty state and 110 is
            // full; UpdateProgress treats 110 as done.
            return new ProgressBar()
            {
                Size = new Size(410, 30),
                Value = 10,
                Maximum= 110,
                Minimum= 0,
                MarqueeAnimationSpeed = 25,
                Visible = true,
                Location = new Point(11, 60)
            };
        }
        private static void SetupBlockProgressBar(ProgressBar progressBar,Form form)
        {
            progressBar.Style = ProgressBarStyle.Blocks;
            // Integer division: with 3 stages the step is 33, so the bar goes 10, 43, 76, and the
            // last flag sets 110 directly; with 7 stages the step is 14 and the bar reaches 94
            // before the last flag. The stage is never 0 here, because InitializeGUI calls this
            // only for a non-zero stage.
            progressBar.Step = 100 / (progressbarStage);
            // A Windows Forms timer ticks on the thread running the dialog's message loop, so the
            // tick handler can change the bar directly; it polls every 3 seconds, starting on Load
            // and stopping on FormClosing.
            Timer NORROTO_Timer = new Timer()
            {
                Interval = 3000
            };
            NORROTO_Timer.Tick += (sender, eventArgs) => UpdateProgress(ref progressBar);
            form.Load += (sender, eventArgs) => HPUPUILoad(ref NORROTO_Timer);
            form.FormClosing += (sender, eventArgs) => HPUPUIClosing(ref NORROTO_Timer);
        }
        private static void UpdateProgress(ref ProgressBar NORROTO_ProgressBar)
        {
            string _funName = MethodBase.GetCurrentMethod().Name;

            try
            {
                // Each tick checks only the first flag still pending, so flags must appear in
                // config order and at most one stage advances per tick; a later flag that appears
                // early counts only once its turn comes.
                if (NORROTO_ProgressBar.Value != 110)
                {
                    // Fail-safe logic, when NORROTO GUI Mode detects the exit flag, completed 100% directly
                    if (File.Exists(NORROTOConfiguration.NORROTO_ExitFlg))
                    {
                        NORROTO_ProgressBar.Value = 110;
                    }
                    else
                    {
                        if (progressbarChkFlgs.Count !=  0)
                        {
                            string _flg = progressbarChkFlgs.First();
                            if (File.Exists(_flg))
                            {
                                Console.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}][INF][{1}] Stage File : {2} is detected", DateTime.Now, _funName,_flg));
                                progressbarChkFlgs.Remove(_flg);

                                // The last flag jumps to 110 rather than stepping, since the
                                // integer step may not add up to the full range.
                                if (progressbarChkFlgs.Count == 0)
                                {
                                    NORROTO_ProgressBar.Value = 110;
                                }
                                else
                                {
                                    NORROTO_ProgressBar.PerformStep();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}][ERR][{1}] Exception {2} is caughgt", DateTime.Now, _funName, e.ToString()));
            }
        }
        private static void HPUPUIClosing(ref Timer NORROTO_Timer)
        {
            string _funName = MethodBase.GetCurrentMethod().Name;

            Console.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}][INF][{1}] Stop Timer to update progress bar", DateTime.Now, _funName));
            // Stopped and disposed as the form closes, so no tick runs against the bar afterwards.
            NORROTO_Timer.Stop();
            NORROTO_Timer.Dispose();
        }
        private static void HPUPUILoad(ref Timer NORROTO_Timer)
        {
            string _funName = MethodBase.GetCurrentMethod().Name;
            try
            {
                // Flag files already on disk are deleted before the timer starts, so only flags
                // created after the dialog loads advance the bar.
                if (progressbarChkFlgs.Count != 0)
                {
                    foreach (string progressExecuteFlg in progressbarChkFlgs)
                    {
                        if (File.Exists(progressExecuteFlg))
                        {
                            File.Delete(progressExecuteFlg);
                        }
                    }
                }

                Console.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}][INF][{1}] Start Timer to update progress bar", DateTime.Now, _funName));
                NORROTO_Timer.Start();
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}][ERR][{1}] Exception {2} is caughgt", DateTime.Now, _funName, e.ToString()));
            }
        }


        private static Label CreateLabel()
        {
            return new Label()
            {
                Size = new Size(410, 20),
                Font = new Font("Segoe UI Bold", 13, FontStyle.Regular),
                ForeColor = Color.White,
                Text = "Installing, please wait ...",
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(9, 30)
            };
        }

        private static bool LoadProgressConfig(ref int progressbarStage, ref string progressbarTitle,ref List<string> progressbarChkFlgs)
        {
            string _funName = MethodBase.GetCurrentMethod().Name;
            List<string> temp_ChkFlgs = new List<string>();
            try
            {
                XmlDocument NORROTO_ConfigXML = new XmlDocument();
                // A null resolver keeps the loader from fetching external DTDs or entities named
                // in the file.
                NORROTO_ConfigXML.XmlResolver = null;
                NORROTO_ConfigXML.Load(NORROTOConfiguration.NORROTO_Config);

                // Expects a root element named PBConfig; any other root returns false and leaves
                // the dialog in marquee mode.
                XmlNode _node = NORROTO_ConfigXML.SelectSingleNode("PBConfig");

                if (_node != null)
                {
                    foreach (XmlNode node in _node.ChildNodes )
                    {
                        // Child names match without regard to case, and unknown children are
                        // ignored; a stage that is not an integer throws, which the catch turns
                        // into false.
                        switch (node.Name.ToLower())
                        {
                            case "title":
                                progressbarTitle = node.InnerText;
                                break;
                            case "stage":
                                progressbarStage = int.Parse(node.InnerText);
                                break;
                            case "chkflg":
                                if (node.ChildNodes.Count != 0)
                                {
                                    foreach (XmlNode _child in node.ChildNodes)
                                    {
                                        // Each flag name is lowercased and placed under the
                                        // NORROTO folder; the list gathers entries from every
                                        // chkflg element and is rebuilt without duplicates each
                                        // time.
                                        string flgPath = string.Format("{0}\\{1}",NORROTOConfiguration.NORROTO_Folder,_child.InnerText.ToLower());
                                        temp_ChkFlgs.Add(flgPath);
                                    }
                                    progressbarChkFlgs = temp_ChkFlgs.Distinct().ToList();
                                }
                                break;
                        }
                    }

                    // The stage count must equal the number of distinct flags: stage 3 with
                    // entries a, b, a gives 2 flags and returns false. The ref arguments are the
                    // static fields, so title and stage may already be set even when false comes
                    // back.
                    if (progressbarStage == 0 || progressbarStage != progressbarChkFlgs.Count)
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}][ERR][{1}] Exception {2} is caughgt", DateTime.Now, _funName, e.ToString()));
                return false;
            }

            // Reached only on success; the loaded values are logged here.
            if (!string.IsNullOrEmpty(progressbarTitle))
            {
                Console.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}][INF][{1}] Load Title from Config : {2}", DateTime.Now, _funName, progressbarTitle));
            }

            if (progressbarStage != 0)
            {
                Console.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}][INF][{1}] Load Stage from Config : {2}", DateTime.Now, _funName, progressbarStage));
                foreach(string flg in progressbarChkFlgs)
                {
                    Console.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}][INF][{1}] Load Flag from Config : {2}", DateTime.Now, _funName, flg));
                }
            }
            return true;
        }
    }
}
