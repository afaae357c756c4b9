/*
 * Checks a license key against a remote server and keeps the key in a Base64-encoded file beside
 * the executable. A caller can load the stored key with LoadSavedKey, check it with
 * VerifyKeyAsync, then keep it with SaveKey or remove it with ClearKey. VerifyKeyAsync sends the
 * trimmed key and the machine's first IPv4 address as query parameters through one shared
 * HttpClient. It reports failures as a LicenseResult instead of throwing.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace TextureMagic;

public static class LicenseService
{
    /// <summary>
    /// Built once when the type initializes and reused by every verification for the life of the
    /// process.
    /// </summary>
    private static readonly HttpClient _http = BuildHttpClient();

    /// <summary>
    /// Resolved against the application's base directory, not the working directory, so the file
    /// location does not depend on how the app was launched.
    /// </summary>
    private static readonly string _keyFile =
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license.dat");

    // ────────────────────────────────────────────────────────────────────
    // HTTP client factory
    // ────────────────────────────────────────────────────────────────────

    // Uses a non-browser User-Agent and accepts compressed responses.
    private static HttpClient BuildHttpClient()
    {
        var handler = new HttpClientHandler
        {
            AutomaticDecompression =
                DecompressionMethods.GZip | DecompressionMethods.Deflate
        };

        // The "20 s" in VerifyKeyAsync's timeout message repeats this value, so changing one means
        // changing the other.
        var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        // TryAddWithoutValidation skips header-format parsing, so both values go out exactly as
        // written.
        client.DefaultRequestHeaders.TryAddWithoutValidation(
            "User-Agent", "TELNERELTextureResize/1.0 (WPF; .NET9)");
        client.DefaultRequestHeaders.TryAddWithoutValidation(
            "Accept", "application/json, text/plain, */*");

        return client;
    }

    // ────────────────────────────────────────────────────────────────────
    // Local key storage  (Base64 = minimal obfuscation, not encryption)
    // ────────────────────────────────────────────────────────────────────

    public static string? LoadSavedKey()
    {
        // An absent file and a file that is not valid Base64 both return null, so callers cannot
        // tell a corrupt file from no file.
        try
        {
            if (!File.Exists(_keyFile)) return null;
            var b64   = File.ReadAllText(_keyFile).Trim();
            var bytes = Convert.FromBase64String(b64);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch { return null; }
    }

    public static void SaveKey(string key)
    {
        try
        {
            // The key is trimmed before encoding, so "  ABC \n" is stored as the Base64 of "ABC".
            var bytes = System.Text.Encoding.UTF8.GetBytes(key.Trim());
            // Write errors are swallowed, so the caller gets no signal when the key was not
            // stored.
            File.WriteAllText(_keyFile, Convert.ToBase64String(bytes));
        }
        catch { }
    }

    public static void ClearKey()
    {
        try { if (File.Exists(_keyFile)) File.Delete(_keyFile); }
        catch { }
    }

    // ────────────────────────────────────────────────────────────────────
    // Utilities
    // ────────────────────────────────────────────────────────────────────

    public static string GetLocalIP()
    {
        try
        {
            return System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName())
                .AddressList
                .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                ?.ToString() ?? "127.0.0.1";
        }
        catch { return "127.0.0.1"; }
    }

    public static async Task<LicenseResult> VerifyKeyAsync(string key)
    {
        // Null, empty and whitespace-only keys are rejected without a network call.
        if (string.IsNullOrWhiteSpace(key))
            return new LicenseResult(false, "Key cannot be empty.");

        string ip        = GetLocalIP();
        string cleanKey  = key.Trim();
        // EscapeDataString keeps characters such as '&' or '=' inside the key from breaking the
        // query into extra parameters.
        string url       = "https://licenses.example/applications/nexus/interface/licenses/?info" +
                           "&key="        + Uri.EscapeDataString(cleanKey) +
                           "&identifier=" + Uri.EscapeDataString(ip);

        try
        {
            // GetStringAsync throws HttpRequestException on a non-success status, which the first
            // catch handles.
            string raw = await _http.GetStringAsync(url);

            if (string.IsNullOrWhiteSpace(raw))
                return new LicenseResult(false, "Empty response from license server.");

            using var doc = JsonDocument.Parse(raw);

            // Success indicator: server echoes back the same key we sent
            if (doc.RootElement.TryGetProperty("key", out var respKey) &&
                respKey.GetString() == cleanKey)
                return new LicenseResult(true, "License is active.");

            string msg = "Invalid or expired license key.";
            if (doc.RootElement.TryGetProperty("message", out var m))
                msg = m.GetString() ?? msg;

            return new LicenseResult(false, msg);
        }
        catch (HttpRequestException ex)
        {
            // Include the HTTP status code when one is available
            string reason = ex.StatusCode.HasValue
                ? $"HTTP {(int)ex.StatusCode.Value}: {ex.Message}"
                : ex.Message;
            return new LicenseResult(false, $"License server error: {reason}");
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its Timeout as a TaskCanceledException. This catch and the
            // JsonException one must stay above the general Exception catch to be reached.
            return new LicenseResult(false, "Request timed out (20 s). Please try again.");
        }
        catch (JsonException)
        {
            return new LicenseResult(false, "Unexpected response format from license server.");
        }
        catch (Exception ex)
        {
            return new LicenseResult(false, $"Error: {ex.GetType().Name} — {ex.Message}");
        }
    }
}
