/*
 * Registers .NET assemblies for COM by running RegAsm.exe from the program's own directory against
 * DLLs in a "narzedzia" subfolder. Main turns command-line flags into a list of DLL paths and
 * passes it, with the RegAsm path, to ExecuteReg. For each DLL, ExecuteReg drives a hidden cmd.exe
 * session that unregisters the DLL, re-registers it with a type library and codebase, then prints
 * the session's output.
 */
namespace RegDll
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;

    internal class RegDll
    {
        private static void Main(string[] args)
        {
            bool args_given = false;
            bool xlsparser_selected = false;
            bool crystalview_selected = false;
            // Unrecognized arguments are ignored but still set args_given, so running with only
            // "-foo" selects no DLL and nothing runs.
            for (int i = 0; i < args.Length; i++)
            {
                args_given = true;
                switch (args[i])
                {
                    case "-XLSParser.dll":
                        {
                            xlsparser_selected = true;
                            continue;
                        }
                    case "-CrystalView.dll":
                        {
                            crystalview_selected = true;
                            continue;
                        }
                }
            }
            try
            {
                string path_reg = AppDomain.CurrentDomain.BaseDirectory + @"RegAsm.exe";
                List<string> dll_paths = new List<string>();
                // With no arguments both DLLs are included; once any argument is given, a DLL is
                // included only if its own flag appears.
                if (!(args_given && !xlsparser_selected))
                {
                    dll_paths.Add(@"narzedzia\XLSParser.dll");
                }
                if (!(args_given && !crystalview_selected))
                {
                    dll_paths.Add(@"narzedzia\CrystalView.dll");
                }
                if (dll_paths.Count > 0)
                {
                    ExecuteReg(ref path_reg, ref dll_paths);
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine("Exception: " + exception.Message);
                // Waits for a key so the error message stays visible before the console closes.
                Console.ReadKey();
            }
        }

        private static void ExecuteReg(ref string path_reg, ref List<string> dll_paths)
        {
            Process process = new Process();
            process.StartInfo.FileName = "cmd.exe";
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            foreach (string dll_path in dll_paths)
            {
                // The same Process object starts a new cmd.exe for each DLL.
                process.Start();
                process.StandardInput.WriteLine("\"" + path_reg + "\" \"" + dll_path + "\" /unregister");
                process.StandardInput.Flush();
                Thread.Sleep(300);
                process.StandardInput.WriteLine("\"" + path_reg + "\" \"" + dll_path + "\" /tlb /codebase");
                process.StandardInput.Flush();
                Thread.Sleep(300);
                // Closing input lets cmd.exe reach end of input and exit, so WaitForExit returns.
                process.StandardInput.Close();
                process.WaitForExit();
                Console.WriteLine(process.StandardOutput.ReadToEnd());
            }
        }
    }
}
