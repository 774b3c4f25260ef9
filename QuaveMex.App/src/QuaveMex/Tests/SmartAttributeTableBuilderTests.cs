/*
 * Feeds small inline JSON documents through SmartAttributeTableBuilder.Build and checks the rows
 * it returns. An NVMe health log must give one row per property, with its value as text and a
 * Russian note. An ATA attribute table must give exactly one row per entry, carrying its id, name
 * and raw text.
 */
using System.Text.Json;
using QuaveMex.App.Services.Smart;

namespace QuaveMex.Tests;

public sealed class SmartAttributeTableBuilderTests
{
    [Fact]
    public void BuildsReadableNvmeHealthTableWithOriginalNamesAndValues()
    {
        using var document = JsonDocument.Parse("""{"device":{"type":"nvme"},"nvme_smart_health_information_log":{"critical_warning":0,"temperature":32,"available_spare":100,"power_on_hours":1200,"num_err_log_entries":7}}""");

        var rows = SmartAttributeTableBuilder.Build(document.RootElement);

        Assert.Contains(rows, r => r.Name == "temperature" && r.Value == "32");
        Assert.Contains(rows, r => r.Name == "power_on_hours" && r.Value == "1200");
        Assert.Contains("Критическое предупреждение контроллера", rows.Single(r => r.Name == "critical_warning").Note);
        Assert.Contains("Температура, °C", rows.Single(r => r.Name == "temperature").Note);
        // The error-log count gets the shared ErrorLogNote instead of its label, so the check
        // looks for a phrase from that note.
        Assert.Contains(rows, r => r.Name == "num_err_log_entries" && r.Note.Contains("не означает неисправность накопителя"));
    }

    [Fact]
    public void KeepsFullAtaRowsAndRawValues()
    {
        using var document = JsonDocument.Parse("""{"device":{"type":"sat"},"ata_smart_attributes":{"table":[{"id":5,"name":"Reallocated_Sector_Ct","value":100,"worst":100,"thresh":10,"raw":{"value":0,"string":"0"}},{"id":197,"name":"Current_Pending_Sector","value":100,"worst":100,"thresh":0,"raw":{"value":4,"string":"4"}}]}}""");

        var rows = SmartAttributeTableBuilder.Build(document.RootElement);

        // Both entries come through, and the device type is never read; only the presence of
        // ata_smart_attributes decides the branch.
        Assert.Equal(2, rows.Count);
        Assert.Contains(rows, r => r.Id == "5" && r.Name == "Reallocated_Sector_Ct" && r.Raw == "0");
        Assert.Contains(rows, r => r.Id == "197" && r.Name == "Current_Pending_Sector" && r.Raw == "4");
    }
}
