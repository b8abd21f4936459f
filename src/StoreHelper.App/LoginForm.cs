using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using StoreHelper.Core.Kernel;

namespace StoreHelper.App;

/// <summary>Kernel address, user and password; closes with OK once the Kernel let the user in.</summary>
public sealed class LoginForm : XtraForm
{
    private readonly AppSession _session;
    private readonly TextEdit _url = new();
    private readonly TextEdit _user = new();
    private readonly TextEdit _password = new() { Properties = { UseSystemPasswordChar = true } };
    private readonly SimpleButton _login;

    public LoginForm(AppSession session)
    {
        _session = session;
        Text = "StoreHelper — Giriş";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(440, 190);
        Padding = new Padding(16, 12, 16, 12);
        this.WithIcon();

        var form = UiHelpers.Form(110);
        UiHelpers.Row(form, "Kernel adresi", _url);
        UiHelpers.Row(form, "Kullanıcı", _user);
        UiHelpers.Row(form, "Şifre", _password);
        // Pre-filled from the last successful login, or the client's default address on first use.
        _url.Text = session.Store.GetSetting("kernel.url", KernelClient.DefaultUrl);
        _user.Text = session.Store.GetSetting("kernel.user", "");

        _login = UiHelpers.Button("Giriş yap", async (s, e) => await LoginAsync(), primary: true, width: 120);
        var bar = UiHelpers.Buttons(_login);
        bar.Dock = DockStyle.Bottom;
        bar.FlowDirection = FlowDirection.RightToLeft;
        Controls.Add(form);
        Controls.Add(bar);
        AcceptButton = _login;
    }

    private async System.Threading.Tasks.Task LoginAsync()
    {
        // Address and user are checked trimmed; the password is taken as typed, so spaces in it
        // count.
        if (_url.Text.Trim().Length == 0 || _user.Text.Trim().Length == 0 || _password.Text.Length == 0)
        {
            UiHelpers.Warn(this, "Kernel adresi, kullanıcı ve şifre girin.");
            return;
        }
        _login.Enabled = false;
        Cursor = Cursors.WaitCursor;
        try
        {
            await _session.LoginAsync(_url.Text.Trim(), _user.Text.Trim(), _password.Text);
            // Setting DialogResult closes the modal dialog with OK.
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex) when (ex is KernelException || ex is UriFormatException)
        {
            UiHelpers.Error(this, ex.Message);
        }
        finally
        {
            // Also runs after a success, while the form is closing.
            _login.Enabled = true;
            Cursor = Cursors.Default;
        }
    }
}
