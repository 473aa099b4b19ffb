/*
 * Checks the winget table parser on raw console output, and the update scan when winget is not on
 * PATH. Row pads cells to the same column widths as the header it builds, so the parser must find
 * each cell by the header's column positions.
 */
namespace SmartUpdater.Tests;

public class ScanningTests
{
    /// <summary>
    /// The fixed widths are 24, 22, 10 and 11, so a name with spaces such as "Tool With Spaces"
    /// stays in the first column.
    /// </summary>
    private static string Row(params string[] cells) => cells[0].PadRight(24) + cells[1].PadRight(22) + cells[2].PadRight(10) + cells[3].PadRight(11) + (cells.Length > 4 ? cells[4] : "");

    [Fact]
    public void ReadsEachTableRowAtTheHeaderColumnsAndSkipsTheRest()
    {
        List<UpdateItem> items = WingetTableParser.Parse(new List<string>
        {
            "   - \r   \\ \r",
            "Failed when searching source; results will not be included: msstore",
            "\u001b[1m" + Row("Name", "Id", "Version", "Available", "Source") + "\u001b[0m",
            new string('-', 75),
            Row("Tool With Spaces", "Vendor.Tool", "2025.1", "2026.3", "winget"),
            Row("Store App", "9NBLGGH4NNS1", "1.0", "1.1", "msstore"),
            Row("No Available", "Vendor.Empty", "1.0", ""),
            "2 upgrades available.",
            "The following packages have an upgrade available, but require explicit targeting for upgrade:",
            Row("Pinned", "Vendor.Pinned", "1.0", "2.0", "winget")
        });

        // Only the two full rows survive. The parser drops the spinner, the source warning, the
        // ANSI bold codes, the separator, the row with no Available value, the count line, and
        // everything under the explicit-targeting heading.
        Assert.Equal(new[] { "Vendor.Tool", "9NBLGGH4NNS1" }, items.Select(item => item.Id));
        UpdateItem tool = items[0];
        Assert.Equal(("App", "Tool With Spaces", "2025.1", "2026.3", "winget"), (tool.Kind, tool.Name, tool.CurrentVersion, tool.AvailableVersion, tool.Source));
        // Key is kind and id, IgnoreKey adds the available version, and parsed items start
        // selected.
        Assert.Equal(("App|Vendor.Tool", "App|Vendor.Tool|2026.3", true), (tool.Key, tool.IgnoreKey, tool.Selected));
        Assert.Equal("msstore", items[1].Source);

        // Without a Source column the source is winget.
        UpdateItem noSource = Assert.Single(WingetTableParser.Parse(new List<string> { Row("Name", "Id", "Version", "Available"), new string('-', 60), Row("Old App", "Old.App", "3.0", "3.1") }));
        Assert.Equal(("Old.App", "3.1", "winget"), (noSource.Id, noSource.AvailableVersion, noSource.Source));
    }

    [Fact]
    public void AMissingWingetIsReportedAndTheWindowsUpdatesAreStillFound()
    {
        new Sandbox("no-winget").Enter();
        string path = Environment.GetEnvironmentVariable("PATH")!;
        var log = new List<string>();
        try
        {
            // Drops every PATH folder that holds winget.exe; PATH is process-wide, so the finally
            // block restores it for the other tests.
            Environment.SetEnvironmentVariable("PATH", string.Join(":", path.Split(':').Where(folder => !File.Exists(Path.Combine(folder, "winget.exe")))));
            List<UpdateItem> items = UpdateScanner.ScanAll(log.Add);
            Assert.Equal(new[] { "Windows", "Driver", "Windows" }, items.Select(item => item.Kind));
            Assert.Equal("Windows|3f6a2c1e-8b4d-4e2a-9c7f-1d2e3a4b5c6d|200", items[0].Key);
            // The missing winget is the first line logged, and the scan still goes on to list the
            // Windows and driver updates.
            Assert.Equal("winget was not found. App updates were not checked.", log[0]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
