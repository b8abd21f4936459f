using System;
using System.Threading;
using System.Threading.Tasks;
using StoreHelper.Core.Data;
using StoreHelper.Core.Kernel;

namespace StoreHelper.App;

/// <summary>The signed-in Kernel connection and the local store, shared by every window.</summary>
public sealed class AppSession : IDisposable
{
    public AppSession(Store store) => Store = store;

    public Store Store { get; }
    public KernelClient? Client { get; private set; }
    public KernelSession? Kernel { get; private set; }

    /// <summary>Raised after a sync replaced the product cache; may come from a worker thread.</summary>
    public event EventHandler? ProductsChanged;

    /// <summary>Logs in to the Kernel at <paramref name="url"/> and remembers the address and user.</summary>
    public async Task LoginAsync(string url, string user, string password)
    {
        var client = new KernelClient(url);
        try
        {
            // If login throws, Kernel is not assigned and the new client is disposed before the
            // exception goes on.
            Kernel = await client.LoginAsync(user, password).ConfigureAwait(false);
        }
        catch
        {
            client.Dispose();
            throw;
        }
        // Client and the saved settings change only after a successful login, so a failed attempt
        // leaves the remembered address and user as they were.
        Client = client;
        Store.SetSetting("kernel.url", client.BaseUrl);
        Store.SetSetting("kernel.user", user);
    }

    /// <summary>Fetches every product from the Kernel and replaces the local cache with them.</summary>
    public async Task SyncProductsAsync(IProgress<(int fetched, int total)>? progress, CancellationToken ct)
    {
        // Requires a successful LoginAsync first; Client is null until then.
        var products = await Client!.GetAllProductsAsync(progress, ct).ConfigureAwait(false);
        Store.ReplaceProducts(products);
        // Runs on whatever thread resumed after ConfigureAwait(false); handlers must marshal to
        // the UI themselves.
        ProductsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() => Client?.Dispose();
}
