using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using StoreHelper.App.Panels;
using StoreHelper.Core.Kernel;

namespace StoreHelper.App;

/// <summary>The main window: the product sync above the tabs (labels, templates, scales, settings).</summary>
public sealed class MainForm : XtraForm
{
    private readonly AppSession _session;
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly LabelsPanel _labels;
    private readonly SimpleButton _sync;
    private readonly LabelControl _syncInfo = new() { Anchor = AnchorStyles.Left, Margin = new Padding(4, 8, 0, 0) };

    public MainForm(AppSession session)
    {
        _session = session;
        // Kernel is null before login, which leaves only the dash in the title.
        Text = $"StoreHelper — {session.Kernel?.Company}";
        Size = new Size(1280, 800);
        StartPosition = FormStartPosition.CenterScreen;
        this.WithIcon();

        _sync = UiHelpers.Button("Ürünleri eşitle", async (s, e) => await SyncAsync(), primary: true);
        var top = UiHelpers.Buttons(_sync, _syncInfo);
        top.Padding = new Padding(8, 6, 8, 6);
        _syncInfo.Text = $"Önbellekte {session.Store.CountProducts():N0} ürün";

        _labels = new LabelsPanel(session);
        var templates = new TemplatesPanel(session);
        // The labels tab keeps its own template list, so it reloads whenever templates are edited.
        templates.TemplatesChanged += (s, e) => _labels.ReloadTemplates();
        AddTab("Etiket basımı", _labels);
        AddTab("Etiket tasarımları", templates);
        AddTab("Etiket terazileri", new ScalesPanel(session));
        AddTab("Ayarlar", BuildSettings());

        Controls.Add(_tabs);
        Controls.Add(top);
    }

    public int TabCount => _tabs.TabCount;

    public void SelectTab(int index) => _tabs.SelectedIndex = index;

    public void FillSampleList(int count) => _labels.FillSample(count);

    private void AddTab(string text, Control content)
    {
        var page = new TabPage(text) { Padding = new Padding(6) };
        content.Dock = DockStyle.Fill;
        page.Controls.Add(content);
        _tabs.TabPages.Add(page);
    }

    private async Task SyncAsync()
    {
        _sync.Enabled = false;
        // Progress<T> captures the UI context here, so this text update runs on the UI thread even
        // though the sync itself resumes off it.
        var progress = new Progress<(int fetched, int total)>(p => _syncInfo.Text = $"Eşitleniyor… {p.fetched:N0} / {p.total:N0}");
        try
        {
            // There is no cancellation; the button stays disabled until the sync ends or fails.
            await _session.SyncProductsAsync(progress, CancellationToken.None);
            _syncInfo.Text = $"{_session.Store.CountProducts():N0} ürün eşitlendi · {DateTime.Now:HH:mm}";
        }
        catch (KernelException ex)
        {
            _syncInfo.Text = "Eşitlenemedi: " + ex.Message;
            UiHelpers.Error(this, "Ürünler eşitlenemedi:\n" + ex.Message);
        }
        finally
        {
            _sync.Enabled = true;
        }
    }

    /// <summary>"Ayarlar": the Kernel address and the signed-in user, and a connection test.</summary>
    private Control BuildSettings()
    {
        var panel = new XtraUserControl { Padding = new Padding(16, 8, 16, 8) };
        var form = UiHelpers.Form();
        var kernel = _session.Kernel;
        foreach (var (caption, value) in new[]
                 {
                     ("Kernel adresi", _session.Client?.BaseUrl), ("Kullanıcı", kernel?.Username), ("Ad soyad", kernel?.FullName),
                     ("Şirket", kernel?.Company), ("Rol", kernel?.Role),
                 })
        {
            // Values that are missing before login show as empty boxes.
            UiHelpers.Row(form, caption, new TextEdit { Text = value ?? "", ReadOnly = true });
        }
        var result = new LabelControl { Dock = DockStyle.Top, Padding = new Padding(0, 8, 0, 0) };
        var bar = UiHelpers.Buttons(UiHelpers.Button("Bağlantıyı test et", async (s, e) =>
        {
            try
            {
                // Assumes a signed-in session; Client is null otherwise.
                var me = await _session.Client!.MeAsync();
                result.Text = $"Bağlantı çalışıyor: {me.FullName} ({me.Username}) · {me.Company} · {me.Role}";
                result.Appearance.ForeColor = Color.SeaGreen;
            }
            catch (KernelException ex)
            {
                result.Text = "Bağlantı kurulamadı: " + ex.Message;
                result.Appearance.ForeColor = Color.Firebrick;
            }
        }, primary: true));
        // WinForms docks controls in reverse order of addition, so the order of these three adds
        // decides how they stack.
        panel.Controls.Add(result);
        panel.Controls.Add(bar);
        panel.Controls.Add(form);
        return panel;
    }
}
