/*
 * Turns the lower-cased command line into a list of tokens and sorts them into switches and
 * pass-through parameters. CollectArguments splits on spaces outside double quotes, strips the
 * quotes and drops the token equal to the application's friendly name. ParseArguments then walks
 * that list once: /timeout and /log consume the next token through their ref index and write their
 * results into NORROTOConfiguration, and the token list is cleared at the end. CollectArguments
 * must run first, because it fills the list that ParseArguments reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace NORROTO.Utilities
{
    internal class ArgumentsHelpers
    {
        public static void CollectArguments(string args, ref List<string> args_List)
        {
            #region Split Parameter from CommandLine
            Regex reg;
            // A space splits only when an even number of quotes lies before it and after it, so a
            // b c in quotes stays one token: a "b c" d gives a, "b c" and d, which becomes b c
            // once quotes are removed below. Runs of spaces produce empty tokens, and these are
            // skipped.
            reg = new Regex(@"(?<=^[^""]*(?:""[^""]*""[^""]*)*) (?=(?:[^""]*""[^""]*"")*[^""]*$)");
            foreach (var temp in reg.Split(args))
            {
                if (!string.IsNullOrEmpty(temp))
                {
                    var v_atom = temp.Trim();
                    // A token is dropped only if it equals the friendly name exactly; a token that
                    // merely ends in that name, such as a full path, is kept.
                    if (!v_atom.Equals(AppDomain.CurrentDomain.FriendlyName.ToLower(), StringComparison.OrdinalIgnoreCase))
                        args_List.Add(v_atom.Replace("\"",""));
                }
            }
            #endregion
        }

        public static void ParseArguments(List<string> args_List, ref List<string> params_List)
        {            
            #region Parse the Parameter
            for (var v_index = 0; v_index < args_List.Count; v_index++)
            {
                string arg = args_List[v_index];

                // Matching is exact, so a variant such as /timeout:5 is not treated as a switch
                // and lands in the parameters.
                switch (arg)
                {
                    case "/timeout":
                        HandleTimeoutArgument(args_List, ref v_index);
                        break;
                    case "/log":
                        HandleLogArgument(args_List, ref v_index);
                        break;
                    case "/d":
                        NORROTOConfiguration.NORROTO_GUImode = true;
                        break;
                    default:
                        params_List.Add(arg);
                        break;
                }
            }
            #endregion
            // The raw token list is emptied once parsed, leaving params_List as the only result
            // the caller uses.
            args_List.Clear();
        }

        #region Parameter Handling Methods
        private static void HandleTimeoutArgument(List<string> args_List, ref int index)
        {
            // A value is taken only when a next token exists and does not start with '/', so
            // /timeout /d leaves the timeout unchanged and /d is still parsed.
            if (index + 1 < args_List.Count && !args_List[index + 1].StartsWith("/"))
            {
                if (int.TryParse(args_List[index + 1], out int v_timeout_min))
                {
                    // Converts minutes to milliseconds: 5 gives 5*60*1000 = 300000. The product is
                    // an int, so values above 35791 minutes do not fit.
                    NORROTOConfiguration.NORROTO_Timeout = v_timeout_min * 60 * 1000;
                    index++;
                }
                else
                {
                    // A non-numeric value is still consumed, so it never reaches the install
                    // script as a parameter.
                    index++;
                }
            }
        }

        private static void HandleLogArgument(List<string> args_List, ref int index)
        {
            // The fallback is the folder named by the temp environment variable, or the package
            // folder when that variable is unset, with a file name stamped to the second.
            var v_defaultLogPath = Path.Combine(Environment.GetEnvironmentVariable("temp") ?? NORROTOConfiguration.NORROTO_Folder, 
                $@"NORROTO_{DateTime.Now:yyyyMMddHHmmss}.log");

            if (index + 1 < args_List.Count && !args_List[index + 1].StartsWith("/"))
            {
                string v_logpath = args_List[index + 1];
                // The value names a directory, which is created if needed and holds the log file;
                // if validation or creation fails the fallback stays, but the value is still
                // consumed.
                if (ValidatePath(v_logpath))
                {
                    try
                    {
                        Directory.CreateDirectory(v_logpath);
                        v_defaultLogPath = Path.Combine(v_logpath, $@"NORROTO_{DateTime.Now:yyyyMMddHHmmss}.log");
                    }
                    catch (Exception)
                    { }
                }
                index++;
            }

            // This is set whenever /log appears, even without a value; without /log the configured
            // default log path is kept.
            NORROTOConfiguration.NORROTO_LogFile = v_defaultLogPath;
        }
        #endregion

        #region Helper Method
        /// <summary>
        /// Returns true only for a non-blank path with no invalid characters that Path.GetFullPath
        /// accepts; the exceptions GetFullPath raises for malformed, unsupported or too-long paths
        /// all become false.
        /// </summary>
        private static bool ValidatePath(string t_Path)
        {
            if (string.IsNullOrWhiteSpace(t_Path))
            {
                return false;
            }

            if (t_Path.IndexOfAny(Path.GetInvalidPathChars()) == -1)
            {
                try
                {
                    Path.GetFullPath(t_Path);
                    return true;
                }
                catch (ArgumentException)
                { }
                catch (System.Security.SecurityException)
                { }
                catch (NotSupportedException)
                { }
                catch(PathTooLongException)
                { }
            }

            return false;
        }
        #endregion
    }
}
