/*
 * Hosts a KernelServer inside the test process and hands out the base URL a KernelClient should
 * use; disposing the fixture closes the server's listener. FreePort is also used on its own to get
 * a port with nothing listening.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using StoreHelper.KernelStandIn;

namespace StoreHelper.Tests;

/// <summary>The Kernel stand-in on a free 127.0.0.1 port, with its shipped data or a given file.</summary>
public sealed class KernelFixture : IDisposable
{
    /// <summary>
    /// The data file is expected to be copied next to the test assembly.
    /// </summary>
    public static readonly string ShippedData = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kernel-data.json");
    private readonly KernelServer _server;
    public string Url { get; }

    public KernelFixture() : this(ShippedData) { }

    public KernelFixture(string dataFile)
    {
        var port = FreePort();
        _server = new KernelServer(port, dataFile);
        Url = $"http://127.0.0.1:{port}";
    }

    /// <summary>
    /// Port 0 lets the OS choose an unused loopback port; the probe stops at once so the server can
    /// bind that port.
    /// </summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _server.Dispose();
}
