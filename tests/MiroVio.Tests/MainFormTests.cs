using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;
using static MiroVio.Tests.Helpers;

namespace MiroVio.Tests;

/// <summary>The window as Program builds it, under the display that .ci/run starts.</summary>
public class MainFormTests
{
    private static MainForm Open()
    {
        var form = new MainForm();
        form.Show();
        Assert.True(WaitUntil(() => Field<Label>(form, "_lblId").Text != "Aguardando..."), "ID never shown");
        return form;
    }

    [Fact]
    public void StartUpCreatesTheIdOnceAndShowsSavedEmailAndEngine()
    {
        var engine = NewEngine();
        DeviceHelper.InstallMiroVioSilent(engine);
        UseConfig(new AppConfig { AccessEmail = "ana@example.com", MiroVioPath = engine });
        OnUiThread(() =>
        {
            string id;
            using (var form = Open())
            {
                id = Field<Label>(form, "_lblId").Text;
                Assert.Matches(new Regex("^[0-9]{9}$"), id);
                Assert.Equal("ana@example.com", Field<TextBox>(form, "_txtEmail").Text);
                Assert.Contains(DeviceHelper.GetMiroVioId()!, Field<Label>(form, "_lblStatus").Text);
                Assert.Equal("▶  Iniciar serviços", Field<Button>(form, "_btnStart").Text);
                Assert.True(Field<Panel>(form, "_panRegister").Visible);
            }
            Assert.Equal(id, AppConfig.Load().DeviceId);
            using (var again = Open())
                Assert.Equal(id, Field<Label>(again, "_lblId").Text);
        });
    }

    [Fact]
    public void TabsSwitchPanels()
    {
        UseConfig(new AppConfig());
        OnUiThread(() =>
        {
            using var form = Open();
            FindButton(form, "Acessar cliente").PerformClick();
            Assert.True(Field<Panel>(form, "_panAccess").Visible);
            Assert.False(Field<Panel>(form, "_panThis").Visible);
            FindButton(form, "Este computador").PerformClick();
            Assert.True(Field<Panel>(form, "_panThis").Visible);
        });
    }

    [Fact]
    public void CopyPutsTheIdOnTheClipboard()
    {
        UseConfig(new AppConfig());
        OnUiThread(() =>
        {
            using var form = Open();
            FindButton(form, "Copiar").PerformClick();
            Assert.Equal(Field<Label>(form, "_lblId").Text, Clipboard.GetText());
        });
    }

    [Fact]
    public void RegisteredWithoutSessionWaitsForLogin()
    {
        UseConfig(new AppConfig { AccessEmail = "ana@example.com", Registered = true });
        OnUiThread(() =>
        {
            using var form = Open();
            Assert.True(Field<Panel>(form, "_panLogged").Visible);
            Assert.Equal("Aguardando login...", Field<Label>(form, "_lblLoggedStatus").Text);
        });
    }

    /// <summary>Logs a registered device in on the stand-in, opens the window and waits for its first heartbeat.</summary>
    private static string HeartbeatStatus(StubServer server, bool endSession)
    {
        var cfg = UseConfig(new AppConfig { ApiBaseUrl = server.BaseUrl, AccessEmail = "ana@example.com", Registered = true });
        var id = DeviceHelper.GetOrCreateDeviceId(cfg);
        ApiService.RegisterDevice(server.BaseUrl, id, null, "ana@example.com", "segredo").Wait();
        cfg.SessionToken = ApiService.LoginDevice(server.BaseUrl, id, null, "ana@example.com", "segredo").Result.token;
        if (endSession) ApiService.LogoutDevice(server.BaseUrl, cfg.SessionToken).Wait();
        AppConfig.Save(cfg);
        var status = "";
        OnUiThread(() =>
        {
            using var form = Open();
            var label = Field<Label>(form, "_lblLoggedStatus");
            WaitUntil(() => AppConfig.Load().LastStatus != "" || label.Text.StartsWith("Desconectado"));
            status = label.Text;
        });
        return status;
    }

    [Fact]
    public void HeartbeatKeepsALoggedDeviceOnline()
    {
        using var server = new StubServer();
        Assert.Equal("Online — pronto para receber acessos", HeartbeatStatus(server, endSession: false));
        Assert.Equal("active", AppConfig.Load().LastStatus);
        Assert.NotEqual("", AppConfig.Load().SessionToken);
    }

    [Fact]
    public void HeartbeatOnAnEndedSessionClearsTheToken()
    {
        using var server = new StubServer();
        Assert.StartsWith("Desconectado — Sessão expirada", HeartbeatStatus(server, endSession: true));
        Assert.Equal("", AppConfig.Load().SessionToken);
    }

    [Fact]
    public void HeartbeatWithTheServerDownKeepsTheToken()
    {
        UseConfig(new AppConfig
        {
            ApiBaseUrl = $"http://127.0.0.1:{FreePort()}", AccessEmail = "ana@example.com",
            Registered = true, SessionToken = "t1"
        });
        OnUiThread(() =>
        {
            using var form = Open();
            var label = Field<Label>(form, "_lblLoggedStatus");
            Assert.True(WaitUntil(() => label.Text.StartsWith("Desconectado — ")));
        });
        Assert.Equal("t1", AppConfig.Load().SessionToken);
    }
}
