/*
 * Starts the configured executable from the folder beside the launcher and forwards the launcher's
 * own arguments, re-quoted into one command line. If the file is missing or the start throws, Main
 * shows an error box through Fail and returns 1; otherwise it returns 0 without waiting for the
 * started process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        string launcherDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string appDir = Path.Combine(launcherDir, AppConfig.AppFolder);
        string appExe = Path.Combine(appDir, AppConfig.AppExe);

        if (!File.Exists(appExe))
        {
            Fail(
                "Could not find:\n\n" + appExe +
                "\n\nMake sure the \"" + AppConfig.AppFolder + "\" folder is next to this launcher."
            );
            return 1;
        }

        try
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = appExe;
            psi.WorkingDirectory = appDir;
            psi.Arguments = JoinArgs(args);
            psi.UseShellExecute = false;
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            Fail("Failed to start " + AppConfig.DisplayName + ":\n\n" + ex.Message);
            return 1;
        }

        return 0;
    }

    private static string JoinArgs(string[] args)
    {
        if (args == null || args.Length == 0) return string.Empty;
        string[] quoted = new string[args.Length];
        for (int i = 0; i < args.Length; i++)
        {
            // Each run of backslashes before a quote is doubled and the quote escaped, so a\"b
            // becomes a\\\"b and the child still reads one literal quote.
            string escaped = Regex.Replace(args[i], @"(\\*)""", "$1$1\\\"");
            // Trailing backslashes are doubled so they don't escape the added closing quote;
            // C:\dir\ becomes "C:\dir\\".
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            quoted[i] = "\"" + escaped + "\"";
        }
        return string.Join(" ", quoted);
    }

    private static void Fail(string message)
    {
        MessageBox.Show(message, AppConfig.DisplayName,
            MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
