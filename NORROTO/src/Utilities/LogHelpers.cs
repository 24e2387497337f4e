using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace NORROTO.Utilities
{
    internal class LogHelpers
    {
        private static FileStream NORROTO_OStrm;
        private static StreamWriter NORROTO_Writer;

        /// <summary>
        /// This function is used for configuring which the Culture information is
        /// </summary>
        private static void ConfigureCultureInfo()
        {
            CultureInfo enUS = CultureInfo.GetCultureInfo("en-us");
            CultureInfo.DefaultThreadCurrentCulture = enUS;
            CultureInfo.DefaultThreadCurrentUICulture = enUS;
        }

        /// <summary>
        /// This function is used for configuring log setting which the culture, log file path...etc
        /// </summary>
        public static void ConfigureLogFile()
        {
            ConfigureCultureInfo();
            try
            {
                NORROTO_OStrm = new FileStream(NORROTOConfiguration.NORROTO_LogFile, FileMode.OpenOrCreate, FileAccess.Write);
                NORROTO_Writer = new StreamWriter(NORROTO_OStrm)
                {
                    AutoFlush = true
                };
            }
            catch (IOException e)
            {
                Console.Error.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}][ERR] Failed to open log file : {1}", DateTime.Now, e.ToString()));
            }
        }

        /// <summary>
        /// This function is used for enabling the log file
        /// </summary>
        public static void EnableLogFile()
        {
            string _funName = MethodBase.GetCurrentMethod().Name;

            try
            {
                Console.SetOut(NORROTO_Writer);
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}][ERR][{1}] Exception {2} is caught!", DateTime.Now, _funName, e.ToString()));
            }
        }

        /// <summary>
        /// This function is used for closing the log file
        /// </summary>
        public static void CloseLogFile()
        {
            string _funName = MethodBase.GetCurrentMethod().Name;

            try
            {
                Console.Out.Flush();
                NORROTO_Writer.Close();
                NORROTO_OStrm.Close();

                Console.SetOut(new StreamWriter(Console.OpenStandardOutput())
                {
                    AutoFlush = true
                }
                );
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}][ERR][{1}] Exception {2} is caught!", DateTime.Now, _funName, e.ToString()));
            }
        }
    }
}
