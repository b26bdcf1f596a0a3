/*
 * Runs the built RegDll.exe under mono in a new temporary folder whose narzedzia subfolder holds
 * empty XLSParser.dll and CrystalView.dll files. Run keeps only the lines reporting success, each
 * cut down to the message and the library's file name, and keeps them in output order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Runs RegDll.exe as the README does, with the cmd.exe and RegAsm.exe stand-ins.
public class RegDllTests
{
    static string[] Run(string args)
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Kursy.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(Path.Combine(folder, "narzedzia"));
        File.WriteAllText(Path.Combine(folder, "narzedzia", "XLSParser.dll"), "");
        File.WriteAllText(Path.Combine(folder, "narzedzia", "CrystalView.dll"), "");
        // The working directory is the temporary folder where the narzedzia files were just
        // created.
        var info = new ProcessStartInfo("mono", Path.Combine(root, "RegDll/bin/Debug/net48/RegDll.exe") + " " + args)
        {
            WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true
        };
        using (var p = Process.Start(info))
        {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Directory.Delete(folder, true);
            // The fourth space-separated word is taken as the path. So "Types registered
            // successfully: /tmp/x/narzedzia/XLSParser.dll" becomes "Types registered
            // successfully:XLSParser.dll".
            return output.Split('\n').Where(l => l.Contains("registered successfully:")).Select(l => l.Substring(0, l.IndexOf(':') + 1) + Path.GetFileName(l.Split(' ')[3])).ToArray();
        }
    }

    [Fact]
    public void RegistersTheChosenLibraryOrBoth()
    {
        // Naming one library handles only that library. An empty argument handles both, and each
        // is un-registered before it is registered.
        Assert.Equal(new[] { "Types un-registered successfully:XLSParser.dll", "Types registered successfully:XLSParser.dll" }, Run("-XLSParser.dll"));
        Assert.Equal(new[] { "Types un-registered successfully:XLSParser.dll", "Types registered successfully:XLSParser.dll",
            "Types un-registered successfully:CrystalView.dll", "Types registered successfully:CrystalView.dll" }, Run(""));
    }
}
