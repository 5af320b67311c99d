using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MiroVio.Tests;

/// <summary>ApiService against the server stand-in, as MainForm's handlers call it.</summary>
public class ApiServiceTests : System.IDisposable
{
    private readonly StubServer _server = new();
    private string Url => _server.BaseUrl;

    public void Dispose() => _server.Dispose();

    private async Task<string> RegisterAndLogin(string deviceId, string? remoteId)
    {
        var (ok, msg) = await ApiService.RegisterDevice(Url, deviceId, remoteId, "ana@example.com", "segredo");
        Assert.True(ok, msg);
        var login = await ApiService.LoginDevice(Url, deviceId, remoteId, "ana@example.com", "segredo");
        Assert.True(login.ok, login.msg);
        Assert.Equal("active", login.status);
        return login.token;
    }

    [Fact]
    public async Task RegisterLogsInAndTheHeartbeatSeesItOnline()
    {
        var token = await RegisterAndLogin("111111111", "555");
        var (ok, status, reason, msg) = await ApiService.Heartbeat(Url, token, "555");
        Assert.True(ok, msg);
        Assert.Equal(("active", ""), (status, reason));
    }

    [Fact]
    public async Task LogoutEndsTheSessionAndOnlyTheRightPasswordLogsBackIn()
    {
        var token = await RegisterAndLogin("111111111", "555");
        await ApiService.LogoutDevice(Url, token);
        var beat = await ApiService.Heartbeat(Url, token, "555");
        Assert.False(beat.ok);
        Assert.Contains("Sess", beat.msg);

        Assert.False((await ApiService.LoginDevice(Url, "111111111", "555", "ana@example.com", "errada")).ok);
        Assert.True((await ApiService.LoginDevice(Url, "111111111", "555", "ana@example.com", "segredo")).ok);
    }

    [Fact]
    public async Task ABlockedDeviceGetsItsReasonAndRefusesConnect()
    {
        var token = await RegisterAndLogin("111111111", "555");
        var devices = JObject.Parse(File.ReadAllText(_server.DevicesFile));
        devices["111111111"]!["status"] = "blocked";
        devices["111111111"]!["reason"] = "Pagamento pendente";
        File.WriteAllText(_server.DevicesFile, devices.ToString());

        var (ok, status, reason, _) = await ApiService.Heartbeat(Url, token, "555");
        Assert.True(ok);
        Assert.Equal(("blocked", "Pagamento pendente"), (status, reason));
        Assert.False((await ApiService.ConnectDevice(Url, "111111111", "ana@example.com", "segredo")).ok);
    }

    [Fact]
    public async Task ConnectGivesTheEngineIdOfAnOnlineDeviceOnly()
    {
        var token = await RegisterAndLogin("111111111", null);
        await ApiService.Heartbeat(Url, token, "555");
        var (ok, remoteId, msg) = await ApiService.ConnectDevice(Url, "111111111", "ana@example.com", "segredo");
        Assert.True(ok, msg);
        Assert.Equal("555", remoteId);
        Assert.False((await ApiService.ConnectDevice(Url, "111111111", "ana@example.com", "errada")).ok);

        await ApiService.LogoutDevice(Url, token);
        var offline = await ApiService.ConnectDevice(Url, "111111111", "ana@example.com", "segredo");
        Assert.False(offline.ok);
        Assert.Contains("offline", offline.msg);
    }

    [Fact]
    public async Task ConnectToADeviceWithoutEngineGivesAnEmptyId()
    {
        await RegisterAndLogin("111111111", null);
        var (ok, remoteId, _) = await ApiService.ConnectDevice(Url, "111111111", "ana@example.com", "segredo");
        Assert.True(ok);
        Assert.Equal("", remoteId);
    }

    [Fact]
    public async Task PasswordRecoveryMailsATemporaryPasswordThatConnects()
    {
        await RegisterAndLogin("111111111", "555");
        Assert.False((await ApiService.RequestPasswordReset(Url, "111111111", "outro@example.com")).ok);
        var (ok, msg) = await ApiService.RequestPasswordReset(Url, "111111111", "ana@example.com");
        Assert.True(ok, msg);

        Assert.True(Helpers.WaitUntil(() => _server.Console.Contains("To: ana@example.com")));
        var temporary = Regex.Match(_server.Console, @"111111111: (\S+)").Groups[1].Value;
        var connect = await ApiService.ConnectDevice(Url, "111111111", "ana@example.com", temporary);
        Assert.True(connect.ok, connect.msg);
        Assert.Equal("555", connect.remoteId);
    }
}
