/*
 * Exception types for kernel server failures, each carrying a status code that defaults to 0, plus
 * a mutable session record for the signed-in user's token and details.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StoreHelper.Core.Kernel;

/// <summary>StoreHelper.Kernel sunucu hatası — HTTP kodu + mesaj taşınır.</summary>
public class KernelException : Exception
{
    public int StatusCode { get; }
    public KernelException(string message, int statusCode = 0, Exception? inner = null)
        : base(message, inner) => StatusCode = statusCode;
}

/// <summary>Oturum süresi doldu / giriş hatası (401).</summary>
public sealed class KernelAuthException : KernelException
{
    /// <summary>
    /// This is a subclass of KernelException, so any catch for the base type also catches it; put
    /// its catch first to handle a 401 separately.
    /// </summary>
    public KernelAuthException(string message) : base(message, 401) { }
}

public sealed class KernelSession
{
    public string? Token { get; set; }
    public string Username { get; set; }
    public string? FullName { get; set; }
    public string Role { get; set; }
    public string? Company { get; set; }
}
