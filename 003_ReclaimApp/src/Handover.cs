namespace Reclaim.App;

/// <summary>Hands the disk-alert and report choices to the service, whose detector sends them: it
/// reads its own copy, alerts.txt beside the window's settings, written whenever a choice or the
/// licence changes. Alerts and reports are Pro, so without Pro the copy says off.</summary>
public static class Handover
{
    public static readonly string Path = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Reclaim", "alerts.txt");

    public static void Write()
    {
        var pro = Licence.IsPro;
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            File.WriteAllLines(Path,
            [
                $"machineid={Licence.MachineId}",
                $"alerts={(pro && Settings.Alerts ? "yes" : "no")}",
                $"alertemail={Settings.AlertEmail}",
                $"report={(pro ? Settings.Report : "never")}",
            ]);
        }
        catch (Exception e) { App.Warn("Handing the alert settings to the service", e); }
    }
}
