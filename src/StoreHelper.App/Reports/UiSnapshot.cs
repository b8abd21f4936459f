/*
 * Drives the real forms against a snapshot.db database in the target directory. It captures the
 * login form, then logs in and syncs products synchronously. Next it seeds two label templates and
 * two scale devices. Finally it shows the main window off-screen and saves one PNG per tab.
 * Capture closes each form it shows before returning, and the store and session are disposed when
 * Run ends.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using StoreHelper.Core;
using StoreHelper.Core.Data;
using StoreHelper.Core.Labels;

namespace StoreHelper.App.Reports;

/// <summary>
/// Renders the application's own forms to PNG off-screen: snapshots the login form, logs in,
/// syncs products, stores sample templates and scales, then snapshots every tab of the main
/// window.
/// </summary>
public static class UiSnapshot
{
    public static string Run(string directory, string url, string user, string password)
    {
        Directory.CreateDirectory(directory);
        var databasePath = Path.Combine(directory, "snapshot.db");

        using var store = new Store(databasePath);
        using var session = new AppSession(store);

        Capture(new LoginForm(session), Path.Combine(directory, "ui-login.png"));

        // The async calls are blocked on so that the steps after them see a logged-in session and
        // synced products.
        session.LoginAsync(url, user, password).GetAwaiter().GetResult();
        session.SyncProductsAsync(null, default).GetAwaiter().GetResult();

        var roll = new LabelTemplate { Name = "Raf etiketi 60x40" };
        LabelPreset.All[0].ApplyTo(roll);
        // Each template is stored with the default layout serialized as .repx, not only with the
        // preset's settings.
        roll.Repx = LabelReportFactory.ToRepx(LabelReportFactory.CreateDefault(roll));
        store.SaveTemplate(roll);

        var sheet = new LabelTemplate { Name = "A4 3x7 etiket" };
        LabelPreset.All[4].ApplyTo(sheet);
        sheet.Repx = LabelReportFactory.ToRepx(LabelReportFactory.CreateDefault(sheet));
        store.SaveTemplate(sheet);

        store.SaveScale(new ScaleDevice
        {
            Name = "Manav terazisi",
            Output = "csv-file",
            OutputPath = Path.Combine(directory, "terazi"),
            Columns = "plu,name,price,unitno",
        });
        store.SaveScale(new ScaleDevice
        {
            Name = "Kasap terazisi",
            Output = "tcp-text",
            Ip = "192.168.1.51",
            Port = 5001,
            Columns = "plu,name,price",
        });

        var main = new MainForm(session);
        main.FillSampleList(5);

        var names = new[] { "labels", "templates", "scales", "settings" };
        // No path is passed for the main form itself. The callback runs while the form is shown
        // and saves one PNG per tab, naming files from names by tab index, so tab 2 becomes
        // ui-scales.png.
        Capture(main, null, () =>
        {
            for (var index = 0; index < main.TabCount; index++)
            {
                main.SelectTab(index);
                // DoEvents after SelectTab lets the newly selected tab lay out and paint before it
                // is drawn.
                System.Windows.Forms.Application.DoEvents();
                SavePng(main, Path.Combine(directory, $"ui-{names[index]}.png"));
            }
        });
        return $"ekran görüntüleri: {directory}";
    }

    private static void Capture(System.Windows.Forms.Form form, string? path, Action? then = null)
    {
        // Off-screen rather than hidden: a hidden form is never laid out.
        form.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
        // This far-off Location only takes effect because StartPosition was set to Manual just
        // above; the form stays shown but out of view.
        form.Location = new Point(-20000, -20000);
        form.ShowInTaskbar = false;
        form.Show();
        System.Windows.Forms.Application.DoEvents();
        // Messages are pumped, then a 300 ms pause, then pumped again, so layout and painting
        // queued by Show finish before the capture.
        Thread.Sleep(300);
        System.Windows.Forms.Application.DoEvents();

        if (path is not null)
        {
            SavePng(form, path);
        }
        then?.Invoke();
        form.Close();
    }

    private static void SavePng(System.Windows.Forms.Form form, string path)
    {
        // The bitmap matches the form's outer Width and Height.
        using var bitmap = new Bitmap(form.Width, form.Height);
        form.DrawToBitmap(bitmap, new Rectangle(0, 0, form.Width, form.Height));
        bitmap.Save(path, ImageFormat.Png);
    }
}
