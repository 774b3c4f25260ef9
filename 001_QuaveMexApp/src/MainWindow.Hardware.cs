using System.Globalization;

namespace QuaveMex.App;

public partial class MainWindow
{
    /// <summary>
    /// The PC health window writes its detailed report here: the reports folder, one file per
    /// opening, named by mode ("hardware" or "disks") and time.
    /// </summary>
    private string BuildHardwareReportPath(string mode)
        => Path.Combine(_paths.ReportsDir, $"LorvoLio_PC_State_{mode}_{DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)}.txt");
}
