using System;
using System.IO;

namespace Data
{
    /// <summary>
    /// Appends entries to CSLog.txt in the folder of the executing assembly.
    /// </summary>
    public class TError
    {
        public static void Dump(Exception ex)
        {
            try
            {
                var codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                using (StreamWriter sw = new StreamWriter(new Uri(codeBase.Substring(0, codeBase.LastIndexOf("/")) + "/CSLog.txt").LocalPath, true))
                {
                    sw.WriteLine(
                         "Message :" + ex.Message + Environment.NewLine + "StackTrace :" + ex.StackTrace +
                         Environment.NewLine + "Date :" + DateTime.Now.ToString());
                    if (ex.InnerException != null)
                    {
                        sw.WriteLine(Environment.NewLine + "InnerException :" + ex.InnerException.Message);
                    }
                    sw.WriteLine(Environment.NewLine + "-----------------------------------------------------------------------------" + Environment.NewLine);
                }
            }
            catch (Exception) { }
        }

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

    /// <summary>
    /// Proxy host and port used for the HTTP requests.
    /// </summary>
    class Proxy
    {
        public string Adres { get; set; }

        public int Port { get; set; }

        public Proxy(string _adres, int _port)
        {
            this.Adres = _adres;
            this.Port = _port;
        }

        /// <summary>
        /// A copy constructor, so each settings copy holds its own Proxy.
        /// </summary>
        public Proxy(Proxy _proxy)
        {
            this.Adres = _proxy.Adres;
            this.Port = _proxy.Port;
        }
    }
}
