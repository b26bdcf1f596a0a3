/*
 * Appends diagnostic entries to CSLog.txt in the folder the executing assembly was loaded from.
 * One overload writes an exception and the other free text, and each entry ends with a separator
 * line. Any failure while writing is swallowed, so logging never throws to its callers.
 */
using System;
using System.IO;

namespace Data
{
    public class TError
    {
        public static void Dump(Exception ex)
        {
            try
            {
                // CodeBase is a file URI. Cutting it at its last slash and converting back with
                // LocalPath gives the folder as a local path, and append mode keeps earlier
                // entries.
                var codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                using (StreamWriter sw = new StreamWriter(new Uri(codeBase.Substring(0, codeBase.LastIndexOf("/")) + "/CSLog.txt").LocalPath, true))
                {
                    sw.WriteLine(
                         "Message :" + ex.Message + Environment.NewLine + "StackTrace :" + ex.StackTrace +
                         Environment.NewLine + "Date :" + DateTime.Now.ToString());
                    // Only the inner exception's message is written, not its stack trace or any
                    // deeper inner exceptions.
                    if (ex.InnerException != null)
                    {
                        sw.WriteLine(Environment.NewLine + "InnerException :" + ex.InnerException.Message);
                    }
                    sw.WriteLine(Environment.NewLine + "-----------------------------------------------------------------------------" + Environment.NewLine);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The text is written as given, with no timestamp.
        /// </summary>
        public static void Dump(string _text)
        {
            try
            {
                var codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                using (StreamWriter sw = new StreamWriter(new Uri(codeBase.Substring(0, codeBase.LastIndexOf("/")) + "/CSLog.txt").LocalPath, true))
                {
                    sw.WriteLine(
                         "Message :" + _text);
                    sw.WriteLine(Environment.NewLine + "-----------------------------------------------------------------------------" + Environment.NewLine);
                }
            }
            catch (Exception) { }
        }
    }
}
