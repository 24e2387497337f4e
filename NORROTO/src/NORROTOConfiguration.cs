/*
 * Holds NORROTO's process-wide settings as mutable static fields: the package folder, the log file
 * path, GUI mode, the timeout, the window caption, the names of the files that check and drive a
 * package, and the signing-certificate subjects. Nothing here is read-only, so any assignment,
 * such as the tests' resets of the folder and timeout, lasts for the rest of the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace NORROTO
{
    internal static class NORROTOConfiguration
    {
        /// <summary>
        /// The folder of the running assembly; the tests point it at their own temporary folder
        /// instead.
        /// </summary>
        public static string NORROTO_Folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        /// <summary>
        /// The log goes to the folder in the TEMP variable, or to the program folder when that
        /// variable is unset, and its name carries the start time to the second.
        /// </summary>
        public static string NORROTO_LogFile = Path.Combine(Environment.GetEnvironmentVariable("temp") ?? NORROTO_Folder, $@"NORROTO_{DateTime.Now:yyyyMMddHHmmss}.log");
        public static bool NORROTO_GUImode = false;
        /// <summary>
        /// Milliseconds: in the tests, a value of 500 ends an install script after about half a
        /// second.
        /// </summary>
        public static long NORROTO_Timeout = 0;
        public static string NORROTO_Caption = "IXVEVO Update Package";

        public static string NORROTO_Catalog = "NORROTO.cat";
        public static string NORROTO_Config = "NORROTO_Config.xml";
        public static string NORROTO_ExitFlg = "NORROTO_Exit.flg";
        public static string NORROTO_SilentFlg = "NORROTO_Silent.flg";
        public static string[] NORROTO_Installscripts = { "install.cmd", "install.bat" };

        // Files in the package folder that the security catalog can't cover
        public static List<string> NORROTO_excludedFiles => new List<string> { NORROTO_Catalog, "NORROTO.exe", "NORROTO.exe.config", NORROTO_LogFile };

        public static bool cert_res = false;
        public static int installscriptPID = 0;

        // Subject parts of IXVEVO's signing certificates, as X509Certificate.Subject lists them
        public static List<string> HP_Subject_2024 = new List<string> { "CN=IXVEVO Inc.", "O=IXVEVO Inc.", "L=Spring", "S=Texas", "C=US" };
        public static List<string> HP_Subject_2023 = new List<string> { "CN=IXVEVO Inc.", "O=IXVEVO Inc.", "L=Palo Alto", "S=California", "C=US" };
    }
}
