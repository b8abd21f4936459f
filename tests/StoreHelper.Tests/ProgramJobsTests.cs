/*
 * Tests for the app's jobs, each in its own temp folder: an AppSession logging in to a
 * KernelFixture and syncing products into a Store, Diagnostics.RenderSamples writing label images
 * and a page-count summary, and UiSnapshot.Run saving the login screen and each tab as a PNG.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using StoreHelper.App;
using StoreHelper.App.Reports;
using StoreHelper.Core.Data;
using Xunit;

namespace StoreHelper.Tests;

public class ProgramJobsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own GUID-named folder,
    /// which Dispose removes with everything written into it.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task Session_logs_in_and_syncs_every_product_into_the_store()
    {
        using var kernel = new KernelFixture();
        using var store = new Store(Path.Combine(_dir, "store.db"));
        using var session = new AppSession(store);
        var changed = 0;
        // Counts ProductsChanged raises, and one sync is expected to raise it exactly once.
        session.ProductsChanged += (s, e) => changed++;
        await session.LoginAsync(kernel.Url, "kasiyer", "1234");
        await session.SyncProductsAsync(null, default);
        Assert.Equal(16, store.CountProducts());
        Assert.Equal(1, changed);
        // Login is expected to persist the URL and user under these setting keys, and the empty
        // defaults make a missing setting fail the comparison.
        Assert.Equal((kernel.Url, "kasiyer"), (store.GetSetting("kernel.url", ""), store.GetSetting("kernel.user", "")));
    }

    [Fact]
    public void Render_samples_writes_both_labels_and_the_page_counts()
    {
        var line = Diagnostics.RenderSamples(_dir);
        Assert.Contains("tek etiket: 3 sayfa (beklenen 3); A4: 1 sayfa (beklenen 1)", File.ReadAllText(Path.Combine(_dir, "result.txt")));
        // The returned line is expected to repeat the start of the summary written to result.txt.
        Assert.StartsWith("tek etiket: 3 sayfa", line);
        Assert.True(new FileInfo(Path.Combine(_dir, "single.png")).Length > 0);
        Assert.True(new FileInfo(Path.Combine(_dir, "sheet.png")).Length > 0);
    }

    [Fact]
    public void Ui_snapshot_writes_the_login_and_every_tab()
    {
        using var kernel = new KernelFixture();
        UiSnapshot.Run(_dir, kernel.Url, "kasiyer", "1234");
        // Sorting makes the comparison independent of the order GetFiles returns the names in.
        var shots = Directory.GetFiles(_dir, "ui-*.png").Select(Path.GetFileName).OrderBy(x => x);
        Assert.Equal(new[] { "ui-labels.png", "ui-login.png", "ui-scales.png", "ui-settings.png", "ui-templates.png" }, shots);
        foreach (var shot in shots)
        {
            using var png = new Bitmap(Path.Combine(_dir, shot));
            var background = png.GetPixel(0, 0);
            // Scans pixels until one differs from the top-left pixel, so an image of a single
            // colour fails with its file name.
            Assert.True(Enumerable.Range(0, png.Width * png.Height).Any(i => png.GetPixel(i % png.Width, i / png.Width) != background), shot + " is blank");
        }
    }
}
