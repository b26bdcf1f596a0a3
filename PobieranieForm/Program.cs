/*
 * Reads the command-line switches and runs the currency download form; any exception thrown while
 * the form is built or run becomes an error box.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace PobieranieForm {
    static class Program {

        [STAThread]
        static void Main(string[] args) {
            bool silent_mode = false;
            string init_xml = null;

            for (int i = 0; i < args.Length; i++) {
                if (args[i] == "-silent_mode")
                    silent_mode = true;
                // Unlike the exact -silent_mode test, any argument containing this switch matches,
                // and splitting at only the first colon keeps drive letters, so
                // "-initXml:C:\a.xml" yields "C:\a.xml".
                if (args[i].Contains("-initXml"))
                    init_xml = args[i].Split(new char[] { ':' }, 2).Last();
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try {
                Application.Run(new TPobieranieWalut(init_xml, silent_mode));
            }
            catch (Exception ex) {
                MessageBox.Show("Wystąpił błąd podczas inicjalizacji okna. Błąd: " + ex.Message,
                    "Błąd",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                    );
                Application.Exit();
            }
        }
    }
}
