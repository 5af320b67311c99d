/*
 * Builds and drives the single window of a remote-support client. The window has a header showing
 * this device's ID, a tab for registering this computer and keeping it online, and a tab for
 * connecting to another registered computer. Most actions read the saved settings with
 * AppConfig.Load, call ApiService or DeviceHelper, write results back with AppConfig.Save, and
 * then update labels or swap panels. The saved SessionToken is the shared state that decides
 * whether this computer counts as online: login sets it, while logout, reset, a blocked status or
 * an expired-session reply clear it. While a token is held, a one-minute timer sends heartbeats
 * and shows the server's answer in the logged-in panel.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MiroVio;

public sealed class MainForm : Form
{
    /// <summary>
    /// Dark palette shared by all the builders and by the password dialog. SwitchTab flips the tab
    /// buttons between TabActive/TextFg and TabInact/TextSub.
    /// </summary>
    private static readonly Color Bg         = Color.FromArgb(13, 17, 23);
    private static readonly Color BgCard     = Color.FromArgb(22, 27, 34);
    private static readonly Color BgInput    = Color.FromArgb(28, 36, 48);
    private static readonly Color Accent     = Color.FromArgb(0, 112, 204);
    private static readonly Color AccentGrn  = Color.FromArgb(0, 180, 80);
    private static readonly Color TabActive  = Color.FromArgb(0, 90, 160);
    private static readonly Color TabInact   = Color.FromArgb(20, 26, 35);
    private static readonly Color TextFg     = Color.White;
    private static readonly Color TextSub    = Color.FromArgb(140, 165, 200);
    private static readonly Color TextHint   = Color.FromArgb(80, 110, 155);

    // My ID tab
    private Label _lblId = null!;
    /// <summary>
    /// Header status dot. LoadDataAsync and SetupEngineAsync recolor it to show the remote engine's
    /// state: gray at start, yellow while installing, green when present or started, orange-red
    /// when starting fails.
    /// </summary>
    private Label _lblDot = null!;
    /// <summary>
    /// Engine status text sits in the "this computer" panel above the register and logged
    /// sub-panels, so it stays visible in both sub-views.
    /// </summary>
    private Label _lblStatus = null!;
    private TextBox _txtEmail = null!;
    private TextBox _txtPass = null!;
    private TextBox _txtPassConfirm = null!;
    private Button _btnReg = null!;
    private Button _btnStart = null!;
    /// <summary>
    /// _panRegister and _panLogged occupy the same bounds inside _panThis. ShowRegisterView and
    /// ShowLoggedView keep exactly one of them visible.
    /// </summary>
    private Panel _panRegister = null!;
    private Panel _panLogged = null!;
    private Label _lblLoggedEmail = null!;
    private Label _lblLoggedStatus = null!;
    private Label _lblLoggedDot = null!;
    /// <summary>
    /// Null whenever no heartbeat is scheduled. StartHeartbeat creates it only when it is null, and
    /// StopHeartbeat disposes it and resets it to null, so at most one timer exists.
    /// </summary>
    private System.Windows.Forms.Timer? _heartbeatTimer;

    // Connect tab
    private TextBox _txtClientId = null!;
    private TextBox _txtClientEmail = null!;
    private TextBox _txtClientPass = null!;
    private LinkLabel _lnkForgotPass = null!;

    /// <summary>
    /// Both tab panels share the bounds (0, 204, 460×360). SwitchTab shows one and hides the other.
    /// </summary>
    private Panel _panThis = null!;
    private Panel _panAccess = null!;
    private Button _btnTabThis = null!;
    private Button _btnTabAccess = null!;

    public MainForm()
    {
        // Layout is suspended while all sections are added, and ResumeLayout(false) resumes
        // without forcing an immediate layout pass. Sections stack at fixed coordinates: header
        // 0–62, ID card 68–156, tab bar 162–204, tab panels 204–564, status bar 568–594. The last
        // one ends exactly at the 594-pixel client height.
        SuspendLayout();
        InitForm();
        BuildHeader();
        BuildIdCard();
        BuildTabBar();
        BuildThisComputerPanel();
        BuildAccessPanel();
        BuildStatusBar();
        ResumeLayout(false);

        // Must run after both tab panels and both tab buttons exist, because it touches all four.
        // It opens the window on the "this computer" tab.
        SwitchTab(true);
        // The task is discarded so the constructor returns at once. The ID label shows
        // "Aguardando..." until the load finishes. The handle must exist first, because the load
        // ends in Invoke.
        _ = Handle;
        _ = LoadDataAsync();
    }

    // ── Form init ─────────────────────────────────────────────────────────────

    private void InitForm()
    {
        Text = "VALLETIA Remote";
        // The size is fixed and there is no maximize box because every control is placed at
        // absolute pixel positions for a 460-pixel-wide client area.
        ClientSize = new Size(460, 594);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Bg;
        Font = new Font("Segoe UI", 9.5f);
    }

    // ── Header ────────────────────────────────────────────────────────────────

    private void BuildHeader()
    {
        var header = MkPanel(0, 0, 460, 62, Color.FromArgb(8, 80, 148));
        var picBrandIcon = new PictureBox
        {
            Location = new Point(12, 8),
            Size = new Size(46, 46),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Image = LoadEmbeddedImage("MiroVio.Assets.logoicon-valletia.png")
        };
        header.Controls.Add(picBrandIcon);
        MkLabel(header, "VALLETIA Remote", 68, 8, new Font("Segoe UI", 17f, FontStyle.Bold), TextFg);
        // Kept in a field because the startup load and engine setup recolor it later. It starts
        // gray.
        _lblDot = MkLabel(header, "●", 412, 18, new Font("Segoe UI", 13f), Color.Gray);
        MkLabel(header, "v1.0", 68, 38, new Font("Segoe UI", 7.5f), Color.FromArgb(140, 190, 240));
        Controls.Add(header);
    }

    /// <summary>
    /// Returns null when the resource name is not found or its bytes cannot be decoded, so the
    /// PictureBox stays empty instead of the form failing to build.
    /// </summary>
    private static Image? LoadEmbeddedImage(string resourceName)
    {
        try
        {
            // The stream stays open, because the image reads from it for as long as it lives.
            var stream = typeof(MainForm).Assembly.GetManifestResourceStream(resourceName);
            return stream != null ? Image.FromStream(stream) : null;
        }
        catch
        {
            return null;
        }
    }

    // ── ID card ───────────────────────────────────────────────────────────────

    private void BuildIdCard()
    {
        var card = MkPanel(12, 68, 436, 88, BgCard);

        MkLabel(card, "SEU ID DE ACESSO", 14, 10,
            new Font("Segoe UI", 7.5f, FontStyle.Bold), Color.FromArgb(70, 110, 170));

        // Shows the placeholder until LoadDataAsync replaces it with the ID from
        // DeviceHelper.GetOrCreateDeviceId.
        _lblId = MkLabel(card, "Aguardando...", 12, 28,
            new Font("Segoe UI", 26f, FontStyle.Bold), TextFg);
        _lblId.AutoSize = true;

        var btnCopy = MkBtn(card, "Copiar", 352, 44, 72, 26, BgInput);
        btnCopy.ForeColor = Color.FromArgb(100, 180, 255);
        btnCopy.Font = new Font("Segoe UI", 8f);
        btnCopy.Click += (_, _) =>
        {
            // Clipboard.SetText rejects empty text, and the length check keeps empty or very short
            // label text from reaching it.
            if (_lblId.Text.Length > 4) Clipboard.SetText(_lblId.Text);
        };

        Controls.Add(card);
    }

    // ── Tab bar ───────────────────────────────────────────────────────────────

    private void BuildTabBar()
    {
        var bar = MkPanel(0, 162, 460, 42, Color.FromArgb(16, 22, 32));

        // Each tab button takes half of the 460-pixel bar (0–230 and 230–460). Its colors are set
        // by SwitchTab, not here.
        _btnTabThis = MkBtn(bar, "Este computador", 0, 0, 230, 42, TabInact);
        _btnTabThis.Font = new Font("Segoe UI", 9.5f);
        _btnTabThis.FlatAppearance.BorderSize = 0;
        _btnTabThis.Click += (_, _) => SwitchTab(true);

        _btnTabAccess = MkBtn(bar, "Acessar cliente", 230, 0, 230, 42, TabInact);
        _btnTabAccess.Font = new Font("Segoe UI", 9.5f);
        _btnTabAccess.FlatAppearance.BorderSize = 0;
        _btnTabAccess.Click += (_, _) => SwitchTab(false);

        Controls.Add(bar);
    }

    // ── Panel: Este computador ────────────────────────────────────────────────

    private void BuildThisComputerPanel()
    {
        _panThis = MkPanel(0, 204, 460, 360, BgCard);

        _lblStatus = MkLabel(_panThis, "Motor remoto não iniciado", 46, 18,
            new Font("Segoe UI", 9f), Color.FromArgb(140, 160, 190));

        var statusDot = MkLabel(_panThis, "●", 16, 14, new Font("Segoe UI", 14f), Color.Gray);
        statusDot.Name = "dot";

        _btnStart = MkBtn(_panThis, "⚙  Instalar motor", 300, 10, 144, 32, BgInput);
        _btnStart.Font = new Font("Segoe UI", 8.5f);
        _btnStart.ForeColor = TextSub;
        _btnStart.FlatAppearance.BorderSize = 0;
        // The handler awaits the setup so the button's re-enable and label updates happen after
        // install and start have finished.
        _btnStart.Click += async (_, _) => await SetupEngineAsync();

        // A one-pixel-high panel used as a divider between the engine status row and the
        // sub-panels below it.
        MkPanel(_panThis, 16, 54, 428, 1, Color.FromArgb(35, 45, 62));

        // Register panel
        _panRegister = MkPanel(0, 60, 460, 300, BgCard);

        MkLabel(_panRegister, "E-mail para acesso", 16, 8,
            new Font("Segoe UI", 8.5f), TextHint);
        // Also pre-filled by LoadDataAsync from the saved AccessEmail and emptied by
        // ResetRegistration.
        _txtEmail = MkTextBox(_panRegister, 16, 26, 428, false);

        MkLabel(_panRegister, "Senha de acesso", 16, 62,
            new Font("Segoe UI", 8.5f), TextHint);
        _txtPass = MkTextBox(_panRegister, 16, 80, 428, true);

        MkLabel(_panRegister, "Confirmar senha", 16, 116,
            new Font("Segoe UI", 8.5f), TextHint);
        _txtPassConfirm = MkTextBox(_panRegister, 16, 134, 428, true);

        _btnReg = MkBtn(_panRegister, "Cadastrar este computador", 16, 174, 428, 42, Accent);
        _btnReg.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        _btnReg.Click += async (_, _) => await RegisterAsync();

        MkLabel(_panRegister,
            "Seu ID + e-mail + senha permitem que técnicos VALLETIA\nacessem este computador de forma segura.",
            16, 226, new Font("Segoe UI", 8.5f), TextHint);

        _panThis.Controls.Add(_panRegister);

        // Logged panel
        _panLogged = MkPanel(0, 60, 460, 300, BgCard);
        // Hidden at start. LoadDataAsync decides which sub-panel to show once the saved settings
        // have been read.
        _panLogged.Visible = false;

        MkLabel(_panLogged, "COMPUTADOR CADASTRADO", 16, 12,
            new Font("Segoe UI", 7.5f, FontStyle.Bold), Color.FromArgb(70, 110, 170));

        _lblLoggedEmail = MkLabel(_panLogged, "", 16, 32,
            new Font("Segoe UI", 12f, FontStyle.Bold), TextFg);

        _lblLoggedDot = MkLabel(_panLogged, "●", 16, 76, new Font("Segoe UI", 16f), Color.Gray);
        // Starts with a connecting message. ShowLoggedView, heartbeat replies and logout each
        // overwrite it.
        _lblLoggedStatus = MkLabel(_panLogged, "Conectando...", 42, 80,
            new Font("Segoe UI", 9.5f), TextSub);

        MkLabel(_panLogged,
            "Enquanto este aplicativo estiver aberto e online,\ntécnicos VALLETIA autorizados podem acessar este\ncomputador remotamente usando seu ID e senha.",
            16, 120, new Font("Segoe UI", 8.5f), TextHint);

        var btnLogout = MkBtn(_panLogged, "Sair (ficar offline)", 16, 200, 210, 38, BgInput);
        btnLogout.Font = new Font("Segoe UI", 9f);
        btnLogout.ForeColor = TextSub;
        btnLogout.Click += async (_, _) => await LogoutAsync();

        var btnResetRegister = MkBtn(_panLogged, "Cadastrar outro e-mail", 234, 200, 210, 38, BgInput);
        btnResetRegister.Font = new Font("Segoe UI", 9f);
        btnResetRegister.ForeColor = Color.FromArgb(220, 140, 100);
        // Not async: ResetRegistration asks for confirmation and then clears local state without
        // waiting for the server.
        btnResetRegister.Click += (_, _) => ResetRegistration();

        _panThis.Controls.Add(_panLogged);
        Controls.Add(_panThis);
    }

    // ── Panel: Acessar cliente ────────────────────────────────────────────────

    private void BuildAccessPanel()
    {
        _panAccess = MkPanel(0, 204, 460, 360, BgCard);

        MkLabel(_panAccess, "Conectar a outro computador", 16, 16,
            new Font("Segoe UI", 11f, FontStyle.Bold), TextFg);

        MkLabel(_panAccess, "ID do computador remoto", 16, 56,
            new Font("Segoe UI", 8.5f), TextHint);
        // Shared by the connect and password-recovery actions, which both read this ID together
        // with the e-mail box below.
        _txtClientId = MkTextBox(_panAccess, 16, 74, 428, false);
        _txtClientId.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
        _txtClientId.Height = 44;
        _txtClientId.ForeColor = Color.FromArgb(80, 200, 255);

        MkLabel(_panAccess, "E-mail cadastrado no cliente", 16, 134,
            new Font("Segoe UI", 8.5f), TextHint);
        _txtClientEmail = MkTextBox(_panAccess, 16, 152, 428, false);

        MkLabel(_panAccess, "Senha", 16, 188,
            new Font("Segoe UI", 8.5f), TextHint);
        _txtClientPass = MkTextBox(_panAccess, 16, 206, 428, true);

        _lnkForgotPass = new LinkLabel
        {
            Text = "Esqueci a senha",
            Location = new Point(16, 238),
            AutoSize = true,
            LinkColor = Color.FromArgb(120, 200, 255),
            ActiveLinkColor = Color.White,
            VisitedLinkColor = Color.FromArgb(120, 200, 255),
            BackColor = Color.Transparent,
            Cursor = Cursors.Hand
        };
        // Recovery reads only the ID and e-mail boxes; the password box plays no part.
        _lnkForgotPass.Click += async (_, _) => await RecoverPasswordAsync();
        _panAccess.Controls.Add(_lnkForgotPass);

        var btnConnect = MkBtn(_panAccess, "Conectar", 16, 270, 428, 48, Accent);
        btnConnect.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
        btnConnect.Click += async (_, _) => await ConnectAsync();

        Controls.Add(_panAccess);
    }

    // ── Status bar ────────────────────────────────────────────────────────────

    private void BuildStatusBar()
    {
        // Bottom strip running from y 568 to 594, the form's full client height.
        var bar = MkPanel(0, 568, 460, 26, Color.FromArgb(10, 14, 20));
        MkLabel(bar, "VALLETIA Remote  •  valletia.example",
            12, 5, new Font("Segoe UI", 7.5f), Color.FromArgb(55, 80, 120));
        Controls.Add(bar);
    }

    // ── Tab switching ─────────────────────────────────────────────────────────

    private void SwitchTab(bool showThis)
    {
        _panThis.Visible = showThis;
        _panAccess.Visible = !showThis;
        // The active tab gets the TabActive background and white text, the other gets TabInact and
        // the dimmer TextSub. For example, SwitchTab(false) dims "this computer" and highlights
        // the access tab.
        _btnTabThis.BackColor = showThis ? TabActive : TabInact;
        _btnTabAccess.BackColor = !showThis ? TabActive : TabInact;
        _btnTabThis.ForeColor = showThis ? TextFg : TextSub;
        _btnTabAccess.ForeColor = !showThis ? TextFg : TextSub;
    }

    // ── Async data loading ────────────────────────────────────────────────────

    private async Task LoadDataAsync()
    {
        // Reading the settings and obtaining the device ID run on a pool thread. The Invoke below
        // blocks that thread until the UI updates finish on the window's thread, which is why the
        // constructor creates the handle first.
        await Task.Run(() =>
        {
            var cfg = AppConfig.Load();
            // This is the same ID call that RegisterAsync and DoDeviceLoginAsync make with freshly
            // loaded settings.
            var id = DeviceHelper.GetOrCreateDeviceId(cfg);

            Invoke(() =>
            {
                _lblId.Text = id;
                if (!string.IsNullOrEmpty(cfg.AccessEmail))
                    _txtEmail.Text = cfg.AccessEmail;

                // Motor info
                var remoteId = DeviceHelper.GetMiroVioId();
                // GetMiroVioId runs inside Invoke, so it executes on the UI thread. A null result
                // leaves the "not started" text and the install button as built.
                if (remoteId != null)
                {
                    _lblDot.ForeColor = AccentGrn;
                    _lblStatus.Text = $"Motor remoto disponível  (VALLETIA Remote ID: {remoteId})";
                    _btnStart.Text = "▶  Iniciar serviços";
                    _btnStart.ForeColor = Color.FromArgb(100, 220, 100);
                }

                // Register panel vs logged panel
                if (cfg.Registered && !string.IsNullOrEmpty(cfg.SessionToken))
                    ShowLoggedView(cfg);
                else if (cfg.Registered)
                {
                    // Has credentials but session expired → show login state
                    ShowLoggedView(cfg);
                    // ShowLoggedView sets the online text and green dot, so these two lines must
                    // follow it to overwrite them. This is the case of a registered computer with
                    // no saved session token.
                    _lblLoggedStatus.Text = "Aguardando login...";
                    _lblLoggedDot.ForeColor = Color.OrangeRed;
                }
                else
                    ShowRegisterView();
            });
        });

        // Start heartbeat if already logged
        var savedCfg = AppConfig.Load();
        // Settings are read again once the background load has finished. Heartbeats start only
        // with a saved token, and the immediate tick updates the status without waiting the
        // timer's first minute.
        if (savedCfg.Registered && !string.IsNullOrEmpty(savedCfg.SessionToken))
        {
            StartHeartbeat();
            _ = HeartbeatTickAsync();
        }
    }

    // ── View switching ────────────────────────────────────────────────────────

    private void ShowRegisterView()
    {
        if (_panRegister != null) _panRegister.Visible = true;
        if (_panLogged != null) _panLogged.Visible = false;
    }

    /// <summary>
    /// Copies the saved e-mail into the logged panel and resets the status to online. Callers that
    /// need a different status overwrite it afterward, as LoadDataAsync does.
    /// </summary>
    private void ShowLoggedView(AppConfig cfg)
    {
        if (_panRegister != null) _panRegister.Visible = false;
        if (_panLogged != null) _panLogged.Visible = true;
        _lblLoggedEmail.Text = cfg.AccessEmail;
        _lblLoggedStatus.Text = "Online — pronto para receber acessos";
        _lblLoggedDot.ForeColor = AccentGrn;
    }

    // ── Heartbeat ─────────────────────────────────────────────────────────────

    private void StartHeartbeat()
    {
        // Repeated calls, for example one per login, leave the running timer in place instead of
        // adding a second one.
        if (_heartbeatTimer != null) return;
        // 60_000 ms gives one heartbeat per minute. The Windows Forms timer raises Tick on the UI
        // thread.
        _heartbeatTimer = new System.Windows.Forms.Timer { Interval = 60_000 };
        _heartbeatTimer.Tick += async (_, _) => await HeartbeatTickAsync();
        _heartbeatTimer.Start();
    }

    /// <summary>
    /// With no timer the null-conditional calls do nothing, so logout, reset and the blocked and
    /// expired paths can call it unconditionally.
    /// </summary>
    private void StopHeartbeat()
    {
        _heartbeatTimer?.Stop();
        _heartbeatTimer?.Dispose();
        _heartbeatTimer = null;
    }

    /// <summary>
    /// Sends one heartbeat for the saved session and updates the logged panel from the reply. It is
    /// called by the timer and once right after a login or the startup load.
    /// </summary>
    private async Task HeartbeatTickAsync()
    {
        var cfg = AppConfig.Load();
        // No token means the computer is offline, so no request is sent and the panel is left as
        // it is.
        if (string.IsNullOrEmpty(cfg.SessionToken)) return;

        var remoteId = DeviceHelper.GetMiroVioId();
        // The engine ID is looked up again on every tick rather than kept, so an engine installed
        // after login changes what the next heartbeat sends.
        var (ok, status, reason, msg) = await ApiService.Heartbeat(cfg.ApiBaseUrl, cfg.SessionToken, remoteId);

        Invoke(() =>
        {
            // A logout, reset or new login while the request was out has replaced the saved
            // session, and this reply belongs to the old one.
            if (AppConfig.Load().SessionToken != cfg.SessionToken) return;
            if (!ok)
            {
                _lblLoggedDot.ForeColor = Color.OrangeRed;
                // A failed call that is not about the session keeps the timer running, so the next
                // tick tries again.
                _lblLoggedStatus.Text = "Desconectado — " + msg;

                // Session expired → clear the token and stop the heartbeat
                if (msg.Contains("Sess", StringComparison.OrdinalIgnoreCase) ||
                    msg.Contains("expir", StringComparison.OrdinalIgnoreCase))
                {
                    // Matching is done on the message text, ignoring case. A reply such as "Sessão
                    // expirada" contains both "Sess" and "expir" and clears the token; any other
                    // failure text leaves the token and timer alone.
                    cfg.SessionToken = "";
                    AppConfig.Save(cfg);
                    StopHeartbeat();
                }
                return;
            }

            // Check if blocked
            cfg.LastStatus = status;
            // Status and reason are saved on each accepted successful reply, before the blocked
            // check.
            cfg.BlockedReason = reason;
            AppConfig.Save(cfg);

            // The timer is stopped before the modal message, so no further ticks run while it is
            // open. The token is cleared only after the user closes the message.
            if (status == "blocked")
            {
                _lblLoggedDot.ForeColor = Color.OrangeRed;
                _lblLoggedStatus.Text = "BLOQUEADO" + (string.IsNullOrEmpty(reason) ? "" : $" — {reason}");
                StopHeartbeat();
                Show($"Este computador foi BLOQUEADO pelo administrador VALLETIA.{(string.IsNullOrEmpty(reason) ? "" : $"\n\nMotivo: {reason}")}\n\nEntre em contato com o suporte VALLETIA.",
                    "Acesso bloqueado", true);
                cfg.SessionToken = "";
                AppConfig.Save(cfg);
                return;
            }

            // Any status other than "blocked" counts as online.
            _lblLoggedDot.ForeColor = AccentGrn;
            _lblLoggedStatus.Text = "Online — pronto para receber acessos";
        });
    }

    // ── Logout ────────────────────────────────────────────────────────────────

    private async Task LogoutAsync()
    {
        // The server is told about the logout only when a token exists. Its result is not checked,
        // and the local token is cleared either way.
        var cfg = AppConfig.Load();
        if (!string.IsNullOrEmpty(cfg.SessionToken))
            await ApiService.LogoutDevice(cfg.ApiBaseUrl, cfg.SessionToken);

        cfg.SessionToken = "";
        AppConfig.Save(cfg);
        StopHeartbeat();

        _lblLoggedDot.ForeColor = Color.Gray;
        _lblLoggedStatus.Text = "Offline — clique em 'Reentrar' para voltar a ficar online";

        // Prompt for password to re-enter
        string pass = PromptPassword("Digite sua senha de acesso para ficar online novamente:");
        if (!string.IsNullOrEmpty(pass))
            await DoDeviceLoginAsync(pass);
    }

    // ── Cadastrar outro e-mail (reset simples) ───────────────────────────────

    private void ResetRegistration()
    {
        // Nothing changes unless the user answers Yes.
        var confirm = MessageBox.Show(
            "Isto vai apagar o cadastro local (e-mail + sessão) deste computador.\n" +
            "Você poderá cadastrar com outro e-mail em seguida.\n\n" +
            "Deseja continuar?",
            "Reiniciar cadastro", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (confirm != DialogResult.Yes) return;

        var cfg = AppConfig.Load();
        // The server logout is started but not awaited, so the local reset below goes ahead at
        // once, whatever the server replies.
        if (!string.IsNullOrEmpty(cfg.SessionToken))
            ApiService.LogoutDevice(cfg.ApiBaseUrl, cfg.SessionToken);

        // Clearing Registered as well as the token makes the next startup show the register view
        // instead of the waiting-for-login state.
        cfg.AccessEmail = "";
        cfg.Registered = false;
        cfg.SessionToken = "";
        AppConfig.Save(cfg);
        StopHeartbeat();

        // The form fields are emptied so the register view opens blank.
        _txtEmail.Text = "";
        _txtPass.Text = "";
        _txtPassConfirm.Text = "";
        ShowRegisterView();
    }

    // ── Device login ──────────────────────────────────────────────────────────

    private async Task DoDeviceLoginAsync(string password)
    {
        // Logs in with the e-mail saved at registration and the password given here. The device
        // and engine IDs are looked up fresh each time.
        var cfg = AppConfig.Load();
        var deviceId = DeviceHelper.GetOrCreateDeviceId(cfg);
        var remoteId = DeviceHelper.GetMiroVioId();

        var (ok, token, status, msg) = await ApiService.LoginDevice(
            cfg.ApiBaseUrl, deviceId, remoteId, cfg.AccessEmail, password);

        // On failure the saved settings are not touched, so the previous token and status stay as
        // they were.
        if (!ok)
        {
            Show($"Não foi possível entrar:\n\n{msg}", "Falha no login", true);
            return;
        }

        // The token returned by the server becomes the shared session state that the heartbeat and
        // logout read from the saved settings.
        cfg.SessionToken = token;
        cfg.LastStatus = status;
        AppConfig.Save(cfg);

        ShowLoggedView(cfg);
        StartHeartbeat();
        // The first heartbeat runs right away; the timer sends the following ones every minute.
        _ = HeartbeatTickAsync();
    }

    // ── Password prompt ───────────────────────────────────────────────────────

    private static string PromptPassword(string prompt)
    {
        // The using disposes the dialog after ShowDialog returns. The text is read in the return
        // expression, before that disposal.
        using var frm = new Form
        {
            Text = "VALLETIA Remote",
            ClientSize = new Size(360, 130),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = BgCard,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9.5f)
        };

        var lbl = new Label { Text = prompt, Location = new Point(14, 12), AutoSize = true };
        var txt = new TextBox
        {
            Location = new Point(14, 42), Size = new Size(330, 28),
            UseSystemPasswordChar = true,
            BackColor = BgInput, ForeColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 10.5f)
        };
        var btn = new Button
        {
            Text = "Entrar", Location = new Point(196, 82), Size = new Size(148, 32),
            FlatStyle = FlatStyle.Flat,
            BackColor = Accent, ForeColor = Color.White,
            DialogResult = DialogResult.OK
        };
        btn.FlatAppearance.BorderSize = 0;

        var btnCancel = new Button
        {
            Text = "Cancelar", Location = new Point(40, 82), Size = new Size(148, 32),
            FlatStyle = FlatStyle.Flat,
            BackColor = BgInput, ForeColor = Color.White,
            DialogResult = DialogResult.Cancel
        };
        btnCancel.FlatAppearance.BorderSize = 0;

        frm.Controls.AddRange(new Control[] { lbl, txt, btn, btnCancel });
        // Enter triggers the "Entrar" button (OK) and Esc the cancel button, matching the
        // DialogResult set on each.
        frm.AcceptButton = btn;
        frm.CancelButton = btnCancel;

        // Any result other than OK, including closing from the title bar, gives "", the same value
        // as an empty entry.
        return frm.ShowDialog() == DialogResult.OK ? txt.Text : "";
    }

    // ── Setup engine ──────────────────────────────────────────────────────────

    private async Task SetupEngineAsync()
    {
        // Disabled while the work runs, so a second click cannot start another install alongside
        // it.
        _btnStart.Enabled = false;
        _btnStart.Text = "Aguarde...";
        _lblStatus.Text = "Instalando motor remoto...";
        _lblDot.ForeColor = Color.Yellow;

        // Install and start run on a pool thread so the window keeps responding. An already
        // present remote ID skips the install, and ok is only the result of StartMiroVio.
        var ok = await Task.Run(() =>
        {
            var remoteId = DeviceHelper.GetMiroVioId();
            if (remoteId != null)
                return DeviceHelper.StartMiroVio();
            DeviceHelper.InstallMiroVioSilent(null);
            return DeviceHelper.StartMiroVio();
        });

        // Runs after the await, and the button is re-enabled on both outcomes.
        _btnStart.Enabled = true;
        if (ok)
        {
            _lblDot.ForeColor = AccentGrn;
            _lblStatus.Text = "Motor remoto ativo";
            _btnStart.Text = "▶  Serviços ativos";
            _btnStart.ForeColor = Color.FromArgb(100, 220, 100);

            // The ID is looked up again because an install may have just created it. It is
            // appended only when found.
            var remoteId = DeviceHelper.GetMiroVioId();
            if (remoteId != null) _lblStatus.Text += $"  (VALLETIA Remote ID: {remoteId})";
        }
        else
        {
            _lblDot.ForeColor = Color.OrangeRed;
            _lblStatus.Text = "Motor não disponível. Tente manualmente.";
            // On failure the install label comes back so the user can try again.
            _btnStart.Text = "⚙  Instalar motor";
        }
    }

    // ── Register device ───────────────────────────────────────────────────────

    private async Task RegisterAsync()
    {
        // Passwords are trimmed too, so leading and trailing spaces are dropped before comparison
        // and sending. For example, "abc " and "abc" count as equal.
        var email = _txtEmail.Text.Trim();
        var pass = _txtPass.Text.Trim();
        var confirm = _txtPassConfirm.Text.Trim();

        // Missing e-mail or password is checked first, then the mismatch. An empty confirmation
        // with a filled password fails the mismatch check.
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(pass))
        { Show("Preencha o e-mail e a senha.", "Campos obrigatórios", false); return; }

        if (pass != confirm)
        { Show("As duas senhas precisam ser iguais.", "Confirmação inválida", false); return; }

        // Disabled during the request and restored after it, whatever the outcome.
        _btnReg.Enabled = false;
        _btnReg.Text = "Cadastrando...";

        var cfg = AppConfig.Load();
        var deviceId = DeviceHelper.GetOrCreateDeviceId(cfg);
        var remoteId = DeviceHelper.GetMiroVioId();
        var (ok, msg) = await ApiService.RegisterDevice(cfg.ApiBaseUrl, deviceId, remoteId, email, pass);

        _btnReg.Enabled = true;
        _btnReg.Text = "Cadastrar este computador";

        if (ok)
        {
            // Registration saves only the e-mail and the Registered flag. The session token comes
            // from the login that follows.
            cfg.AccessEmail = email;
            cfg.Registered = true;
            AppConfig.Save(cfg);

            // A server message, if present, is appended after a blank line; a blank message adds
            // nothing.
            var detail = string.IsNullOrWhiteSpace(msg) ? "" : $"\n\n{msg}";
            Show($"Cadastrado com sucesso!\n\nID:     {deviceId}\nE-mail: {email}\n\nAgora vamos conectar este computador para que\ntécnicos VALLETIA possam acessá-lo remotamente.{detail}",
                "Cadastro realizado", false);

            // Auto-login after registration
            await DoDeviceLoginAsync(pass);
        }
        else Show($"Erro ao cadastrar:\n\n{msg}", "Erro", true);
    }

    // ── Recover password ──────────────────────────────────────────────────────

    private async Task RecoverPasswordAsync()
    {
        var deviceId = _txtClientId.Text.Trim();
        var email = _txtClientEmail.Text.Trim();
        // Both the ID and the e-mail are required before any request is made.
        if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(email))
        { Show("Preencha o ID e o e-mail cadastrados para recuperar a senha.", "Campos obrigatórios", false); return; }

        var cfg = AppConfig.Load();
        var (ok, msg) = await ApiService.RequestPasswordReset(cfg.ApiBaseUrl, deviceId, email);
        // The success text is fixed in the code; the server's message is shown only on failure.
        if (ok)
            Show("Solicitação enviada.\n\nSe o SMTP estiver configurado na VPS, uma senha temporária\nfoi enviada para o e-mail cadastrado.", "Recuperação de senha", false);
        else
            Show($"Não foi possível recuperar a senha:\n\n{msg}", "Recuperação falhou", true);
    }

    // ── Connect to client ─────────────────────────────────────────────────────

    private async Task ConnectAsync()
    {
        // Checks another computer's ID, e-mail and password with the server and, on success, opens
        // a remote session to the engine ID the reply carries.
        var deviceId = _txtClientId.Text.Trim();
        var email = _txtClientEmail.Text.Trim();
        var pass = _txtClientPass.Text.Trim();

        if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(pass))
        { Show("Preencha o ID, e-mail e senha.", "Campos obrigatórios", false); return; }

        var cfg = AppConfig.Load();
        var (ok, remoteId, msg) = await ApiService.ConnectDevice(cfg.ApiBaseUrl, deviceId, email, pass);

        if (!ok)
        { Show($"Acesso negado.\n\n{msg}", "Autenticação falhou", true); return; }

        // An empty engine ID in a successful reply means no session is launched. The user is told
        // what the other computer's owner needs to do instead.
        if (!string.IsNullOrEmpty(remoteId))
            DeviceHelper.LaunchMiroVioSession(remoteId);
        else
            Show(
                "Credenciais válidas, mas o cliente não registrou\n" +
                "o ID do motor remoto ainda.\n\n" +
                "Peça ao cliente para abrir o VALLETIA Remote,\ninstalar o motor e se cadastrar novamente.",
                "Motor remoto indisponível", false);
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private void Show(string text, string title, bool error)
        => MessageBox.Show(text, title, MessageBoxButtons.OK,
            error ? MessageBoxIcon.Error : MessageBoxIcon.Information);

    /// <summary>
    /// Creates a panel with no parent. Top-level builders add the result themselves with
    /// Controls.Add, while the overload below attaches it directly.
    /// </summary>
    private static Panel MkPanel(int x, int y, int w, int h, Color c)
        => new() { Location = new Point(x, y), Size = new Size(w, h), BackColor = c };

    /// <summary>
    /// Used for nested panels. The child is added to the parent before being returned.
    /// </summary>
    private static Panel MkPanel(Control parent, int x, int y, int w, int h, Color c)
    {
        var p = MkPanel(x, y, w, h, c);
        parent.Controls.Add(p);
        return p;
    }

    /// <summary>
    /// AutoSize sizes the label to its text, and the transparent background lets the parent panel's
    /// color show through.
    /// </summary>
    private static Label MkLabel(Control parent, string text, int x, int y, Font font, Color fore)
    {
        var l = new Label
        {
            Text = text, Font = font, ForeColor = fore,
            Location = new Point(x, y), AutoSize = true,
            BackColor = Color.Transparent
        };
        parent.Controls.Add(l);
        return l;
    }

    /// <summary>
    /// Flat, borderless buttons with a hand cursor. Callers override the font and colors after
    /// creation where a button needs a different look.
    /// </summary>
    private static Button MkBtn(Control parent, string text, int x, int y,
        int w, int h, Color back)
    {
        var b = new Button
        {
            Text = text, Location = new Point(x, y), Size = new Size(w, h),
            FlatStyle = FlatStyle.Flat, BackColor = back,
            ForeColor = Color.White, Font = new Font("Segoe UI", 9.5f),
            Cursor = Cursors.Hand
        };
        b.FlatAppearance.BorderSize = 0;
        parent.Controls.Add(b);
        return b;
    }

    /// <summary>
    /// The height starts at 30; _txtClientId overrides it to 44 for its larger font. pwd switches
    /// on the system password mask.
    /// </summary>
    private static TextBox MkTextBox(Control parent, int x, int y, int w, bool pwd)
    {
        var t = new TextBox
        {
            Location = new Point(x, y), Size = new Size(w, 30),
            BackColor = BgInput,
            ForeColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 10.5f),
            UseSystemPasswordChar = pwd
        };
        parent.Controls.Add(t);
        return t;
    }
}
