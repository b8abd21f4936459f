using System;
using System.IO;
using System.Windows.Forms;
using StoreHelper.App.Reports;
using StoreHelper.Core.Data;

namespace StoreHelper.App;

internal static class Program
{
    /// <summary>No arguments: log in, then the main window.
    /// <c>--render-samples DIR</c> and <c>--ui-snapshot DIR URL USER PASSWORD</c> print their result line.</summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Handled before visual styles are set up, because sample rendering opens no window.
        if (args.Length == 2 && args[0] == "--render-samples")
        {
            Console.WriteLine(Diagnostics.RenderSamples(args[1]));
            return 0;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Argument counts must match exactly. Any other arguments start the normal application.
        if (args.Length == 5 && args[0] == "--ui-snapshot")
        {
            Console.WriteLine(UiSnapshot.Run(args[1], args[2], args[3], args[4]));
            return 0;
        }

        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "StoreHelper", "storehelper.db");
        // Store and session are disposed only after the main window closes.
        using var store = new Store(path);
        using var session = new AppSession(store);
        using (var login = new LoginForm(session))
        {
            // Cancelling the login exits with code 0 and opens no main window.
            if (login.ShowDialog() != DialogResult.OK) return 0;
        }
        Application.Run(new MainForm(session));
        return 0;
    }
}
