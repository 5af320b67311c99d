using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MiroVio;

/// <summary>
/// Calls to the VALLETIA server. Each one POSTs JSON to ApiBaseUrl + path. A reply that is not a
/// success carries {"error": "..."}, and the call then returns false with that text, or with the
/// exception's message when the server cannot be reached.
/// </summary>
public static class ApiService
{
    private static readonly HttpClient Http = new();

    public static async Task<(bool ok, string msg)> RegisterDevice(
        string baseUrl, string deviceId, string? remoteId, string email, string password)
    {
        var (ok, _, msg) = await PostAsync(baseUrl, "/device/register", new { deviceId, remoteId, email, password });
        return (ok, msg);
    }

    public static async Task<(bool ok, string token, string status, string msg)> LoginDevice(
        string baseUrl, string deviceId, string? remoteId, string email, string password)
    {
        var (ok, json, msg) = await PostAsync(baseUrl, "/device/login", new { deviceId, remoteId, email, password });
        return (ok, (string?)json["token"] ?? "", (string?)json["status"] ?? "", msg);
    }

    public static async Task<(bool ok, string status, string reason, string msg)> Heartbeat(
        string baseUrl, string token, string? remoteId)
    {
        var (ok, json, msg) = await PostAsync(baseUrl, "/device/heartbeat", new { token, remoteId });
        return (ok, (string?)json["status"] ?? "", (string?)json["reason"] ?? "", msg);
    }

    public static Task LogoutDevice(string baseUrl, string token)
        => PostAsync(baseUrl, "/device/logout", new { token });

    public static async Task<(bool ok, string msg)> RequestPasswordReset(string baseUrl, string deviceId, string email)
    {
        var (ok, _, msg) = await PostAsync(baseUrl, "/device/recover", new { deviceId, email });
        return (ok, msg);
    }

    public static async Task<(bool ok, string remoteId, string msg)> ConnectDevice(
        string baseUrl, string deviceId, string email, string password)
    {
        var (ok, json, msg) = await PostAsync(baseUrl, "/connect", new { deviceId, email, password });
        return (ok, (string?)json["remoteId"] ?? "", msg);
    }

    /// <summary>msg is the reply's "message" on success and its "error" otherwise.</summary>
    private static async Task<(bool ok, JObject json, string msg)> PostAsync(string baseUrl, string path, object body)
    {
        try
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(baseUrl.TrimEnd('/') + path, content);
            var text = await resp.Content.ReadAsStringAsync();
            var json = text.TrimStart().StartsWith("{") ? JObject.Parse(text) : new JObject();
            var msg = (string?)json[resp.IsSuccessStatusCode ? "message" : "error"] ?? resp.ReasonPhrase ?? "";
            return (resp.IsSuccessStatusCode, json, msg);
        }
        catch (Exception ex)
        {
            return (false, new JObject(), ex.Message);
        }
    }
}
