using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Privedor.Guard.ControlCenter.Tests;

public sealed class MainFormTests
{
    // Start and Stop on the Guard card go through sc.exe (stubs/sc.exe here) and the card shows what
    // the service manager then reports; the Datacenter, never installed, reads as not installed.
    [Fact]
    public void StartAndStopOnACardReachTheServiceManagerAndShowItsState()
    {
        var stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SourcePath())!, "..", "..", "stubs"));
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("SC_STUB_DIR", Path.Combine(Path.GetTempPath(), "sc-test-" + Guid.NewGuid().ToString("N")));
        using (var create = Process.Start(new ProcessStartInfo("sc.exe", "create PrivedorGuard binPath= /opt/privedor/Guard.exe start= auto") { UseShellExecute = false })!)
            create.WaitForExit();

        using var form = new MainForm();
        form.Show();
        Application.DoEvents();
        var guard = form.Cards[0];

        Press(guard, "Start");
        Assert.Equal("Running", State(guard));
        Assert.Equal("AUTO_START", Detail(guard, "Startup"));
        Assert.Equal("/opt/privedor/Guard.exe", Detail(guard, "Install path"));
        Assert.Equal("Not installed", State(form.Cards[1]));

        Press(guard, "Stop");
        Assert.Equal("Stopped", State(guard));
    }

    private static string SourcePath([CallerFilePath] string path = "") => path;

    private static void Press(Control card, string text) =>
        All(card).OfType<Button>().Single(b => b.Text == text).PerformClick();

    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    private static string State(ServiceCard card) =>
        ((Label)typeof(ServiceCard).GetField("_stateLabel", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(card)).Text;

    private static string Detail(ServiceCard card, string key) =>
        ((Dictionary<string, Label>)typeof(ServiceCard).GetField("_detailValues", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(card))[key].Text;
}
