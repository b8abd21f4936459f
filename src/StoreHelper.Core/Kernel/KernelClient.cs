/*
 * Wraps the Kernel's helper HTTP API. It normalises the address once in the constructor, and every
 * request prefixes that address to a fixed path. Each call funnels through SendAsync, which
 * attaches the current Token as a Bearer header, serialises any body to JSON and turns transport
 * failures and non-success replies into KernelException or KernelAuthException. LoginAsync stores
 * the token it receives, so it must run before authenticated calls unless a token was supplied.
 * GetAllProductsAsync pages through the item list and maps each entry with ParseProduct.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StoreHelper.Core.Kernel
{
    /// <summary>
    /// Kernel'in StoreHelper API'sini (/api/helper/*) çağıran asenkron istemci.
    /// Token elle girilir veya LoginAsync ile alınır; sonraki çağrılar BaseUrl + Token ile gider.
    /// </summary>
    public sealed class KernelClient : IDisposable
    {
        public const int DefaultPort = 4750;
        public const string DefaultUrl = "http://127.0.0.1:4750";

        /// <summary>
        /// Owned by this instance and released in Dispose; a handler passed to the constructor is
        /// disposed with it, since HttpClient(handler) takes ownership by default.
        /// </summary>
        private readonly HttpClient _http;
        public string BaseUrl { get; }

        /// <summary>
        /// The setting is process-wide and is OR-ed in, so protocols enabled elsewhere stay
        /// enabled.
        /// </summary>
        static KernelClient()
        {
            // eski .NET'lerde varsayılan Tls1.0 geçer; Tls1.2'yi elle ekle.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        public KernelClient(string baseUrl, string token = null, HttpMessageHandler handler = null)
        {
            BaseUrl = NormalizeUrl(baseUrl);
            Token = token;
            _http = handler != null ? new HttpClient(handler) : new HttpClient();
            // When this 60-second limit expires, HttpClient throws TaskCanceledException, which
            // SendAsync reports as an unreachable-Kernel error.
            _http.Timeout = TimeSpan.FromSeconds(60);
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("TelromexPOS-StoreHelper/0.1");
        }

        /// <summary>
        /// Mutable so LoginAsync can replace it; null means requests go out with no Authorization
        /// header.
        /// </summary>
        public string Token { get; set; }

        public void Dispose() => _http.Dispose();

        /// <summary>"192.168.1.10" → "http://192.168.1.10:4750". Tam URL verilirse dokunulmaz.</summary>
        public static string NormalizeUrl(string url)
        {
            var u = (url ?? "").Trim();
            if (u.Length == 0) throw new ArgumentException("Kernel adresi boş olamaz.");
            if (!u.Contains("://")) u = "http://" + u;
            var uri = new Uri(u);
            // Şema sonrası [user@]host:port — Uri.Port userinfo ile port'u karıştırabildiği için regex kontrol.
            // Varsayılan port YALNIZ http için: https (TLS) arkaya varsayılan sokulursa plain HTTP'ye düşerdi.
            bool hasPort = System.Text.RegularExpressions.Regex.IsMatch(u,
                @"^[A-Za-z][A-Za-z0-9+.-]*://[^/?#]*:\d+(?:[/?#]|$)");
            if (uri.Scheme == Uri.UriSchemeHttp && !hasPort)
                return $"{uri.Scheme}://{uri.Host}:{DefaultPort}";
            return hasPort ? $"{uri.Scheme}://{uri.Host}:{uri.Port}" : uri.Scheme + "://" + uri.Authority;
        }

        private async Task<JObject> SendAsync(HttpMethod method, string path, object body, CancellationToken ct)
        {
            using (var request = new HttpRequestMessage(method, BaseUrl + path))
            {
                if (Token != null)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
                if (body != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                HttpResponseMessage response;
                // The exception filter separates the HttpClient timeout from cancellation by the
                // caller; a cancelled ct rethrows the original TaskCanceledException. Transport
                // failures use status 0 because no HTTP response exists.
                try { response = await _http.SendAsync(request, ct).ConfigureAwait(false); }
                catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
                { throw new KernelException("Kernel'e zamanında ulaşılamadı (" + BaseUrl + ").", 0, ex); }
                catch (HttpRequestException ex)
                { throw new KernelException("Kernel'e bağlanılamadı (" + BaseUrl + "): " + (ex.InnerException?.Message ?? ex.Message), 0, ex); }
                using (response)
                {
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // A body that is not a JSON object leaves json null; a success then yields an
                    // empty JObject, so callers' indexers return null instead of throwing.
                    JObject json = null; try { json = JObject.Parse(text); } catch { }
                    if (response.IsSuccessStatusCode)
                        return json ?? new JObject();
                    // The server's "message" field is preferred; otherwise a generic text carries
                    // the numeric status, for example HTTP 500.
                    var message = (string)json?["message"] ?? $"Kernel hata döndü (HTTP {(int)response.StatusCode}).";
                    // A 401 gets its own exception type, so callers can ask for a new login
                    // instead of treating it as a connection fault.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                        throw new KernelAuthException(message);
                    throw new KernelException(message, (int)response.StatusCode, null);
                }
            }
        }

        /// <summary>POST /login — token'ı istemciye de yazar, ayrıca döndürür.</summary>
        public async Task<KernelSession> LoginAsync(string username, string password, CancellationToken ct = default)
        {
            var r = await SendAsync(HttpMethod.Post, "/api/helper/login",
                    new { username, password }, ct).ConfigureAwait(false);
            // Set before building the session; a reply without "token" leaves Token null, and
            // later calls then send no credentials.
            Token = (string)r["token"];
            return new KernelSession
            {
                Token = Token,
                Username = (string)r["user"]?["username"],
                FullName = (string)r["user"]?["fullName"],
                Role = (string)r["user"]?["role"],
                Company = (string)r["company"],
            };
        }

        /// <summary>GET /me — token geçerli mi + oturum bilgisi (UI'da "bağlantı testi" için).</summary>
        public async Task<KernelSession> MeAsync(CancellationToken ct = default)
        {
            var r = await SendAsync(HttpMethod.Get, "/api/helper/me", null, ct).ConfigureAwait(false);
            return new KernelSession
            {
                Token = Token,
                Username = (string)r["username"],
                FullName = (string)r["fullName"],
                Role = (string)r["role"],
                Company = (string)r["company"],
            };
        }

        /// <summary>GET /items?page&pageSize — sayfaları günceldeki toplam bitene kadar birleştirir.</summary>
        public async Task<List<Product>> GetAllProductsAsync(
            IProgress<(int fetched, int total)> progress = null,
            CancellationToken ct = default)
        {
            var all = new List<Product>();
            // Pages are zero-based. With total 2500, pages 0, 1 and 2 return 1000, 1000 and 500
            // items, and the loop stops once all.Count reaches 2500.
            const int pageSize = 1000;
            for (int page = 0; ; page++)
            {
                var r = await SendAsync(HttpMethod.Get, $"/api/helper/items?page={page}&pageSize={pageSize}", null, ct).ConfigureAwait(false);
                var arr = (JArray)r["items"];
                // Total is read again on every page, so the stop condition follows the server's
                // latest count.
                int total = (int)r["total"];
                foreach (var i in arr) all.Add(ParseProduct(i));
                progress?.Report((all.Count, total));
                // The empty-page check ends the loop even when the reported total is never
                // reached.
                if (arr.Count == 0 || all.Count >= total) break;
            }
            return all;
        }

        /// <summary>
        /// API'nin şekline toleranslı ayrıştırıcı: eksik alanlar Product'ta varsayılan değerini alır.
        /// </summary>
        public static Product ParseProduct(JToken i) => new Product
        {
            Code        = (string)i["code"] ?? "",
            Name        = (string)i["name"] ?? "",
            UnitCode    = (string)i["unitCode"] ?? "NIU",
            UnitName    = (string)i["unitName"] ?? "",
            Weighed     = (bool?)i["weighed"] ?? false,
            VatRate     = (decimal?)i["vatRate"] ?? 0m,
            NetPrice    = (decimal?)i["netPrice"] ?? 0m,
            GrossPrice  = (decimal?)i["grossPrice"] ?? 0m,
            CategoryCode = (string)i["categoryCode"] ?? "",
            CategoryName = (string)i["categoryName"] ?? "",
            Barcodes    = (i["barcodes"] as JArray)?.ToObject<List<string>>() ?? new List<string>(),
            WeightCodes = (i["weightCodes"] as JArray)?.ToObject<List<string>>() ?? new List<string>(),
            Active      = (bool?)i["active"] ?? true,
        };
    }
}
