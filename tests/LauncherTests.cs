using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LauncherTests
{
    static readonly string Build = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../build"));

    [Fact]
    public void StartsTheRuntimeInItsFolderWithEachArgumentIntact()
    {
        var psi = new ProcessStartInfo(Path.Combine(Build, "Launcher.exe"), "\"a b\" \"say \\\"hi\\\"\" \"trail\\\\\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        using (var launcher = Process.Start(psi))
        {
            // The runtime inherits the launcher's output, so reading to the end waits for both.
            string[] lines = launcher.StandardOutput.ReadToEnd().Split('\n');
            launcher.WaitForExit();
            Assert.Equal(0, launcher.ExitCode);
            Assert.Equal(new[] { Path.Combine(Build, "MechaPaint Data"), "a b", "say \"hi\"", "trail\\" }, lines.Take(4));
        }
    }

    [Fact]
    public void ShowsAnErrorBoxAndFailsWhenTheRuntimeIsMissingOrCannotStart()
    {
        string folder = Path.Combine(Path.GetTempPath(), "MechaPaint Data " + Guid.NewGuid());
        Directory.CreateDirectory(folder);
        string saved = AppConfig.AppFolder;
        AppConfig.AppFolder = folder; // rooted, so Path.Combine takes it whole
        try
        {
            string exe = Path.Combine(folder, AppConfig.AppExe);
            Assert.Equal((1, "MechaPaint"), MainAndErrorBox(out string missing));
            Assert.Contains(exe, missing);

            File.WriteAllText(exe, "not a program");
            Assert.Equal((1, "MechaPaint"), MainAndErrorBox(out string failed));
            Assert.Contains("Failed to start MechaPaint", failed);
        }
        finally
        {
            AppConfig.AppFolder = saved;
            Directory.Delete(folder, true);
        }
    }

    // Runs the launcher's Main; closes the error box it shows, giving its title and text.
    static (int, string) MainAndErrorBox(out string text)
    {
        Form box = null;
        var closer = new Thread(() =>
        {
            for (int i = 0; i < 400 && ((box = Application.OpenForms.Cast<Form>().FirstOrDefault()) == null || !box.Visible); i++)
                Thread.Sleep(50);
            box?.Invoke(new Action(box.Close));
        });
        closer.Start();
        int exitCode = Program.Main(new string[0]);
        closer.Join();
        text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
        return (exitCode, box.Text);
    }
}
