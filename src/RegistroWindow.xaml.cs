/*
 * The window first loads the service's config and enables Verify only when the service answered
 * and is open. Verify opens a ticket and sends the browser to its address, then AguardarAsync
 * polls every three seconds. Only a verified state reveals the credentials, which Create checks
 * against the loaded limits before sending them with the ticket. _fechando is cancelled on close,
 * which ends the polling and any pending request.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Windows;

namespace MetalLauncher;

/// <summary>
/// Abre uma conta pelo serviço de registro: verificação no Discord pelo navegador, depois
/// login e senha conferidos contra a config do serviço.
/// </summary>
public partial class RegistroWindow : Window
{
    /// <summary>
    /// Three seconds between two queries of the ticket's state.
    /// </summary>
    private static readonly TimeSpan IntervaloDeConsulta = TimeSpan.FromSeconds(3);

    private readonly LauncherCore _core;
    private readonly RegistroClient _registro;
    /// <summary>
    /// Cancelled when the window closes; every request and the polling delay take its token.
    /// </summary>
    private readonly CancellationTokenSource _fechando = new();
    /// <summary>
    /// Stays null when the service did not answer; Create_Click then does nothing.
    /// </summary>
    private RegistroConfig? _config;
    /// <summary>
    /// Set once the browser opens; Create_Click needs it to finish the registration.
    /// </summary>
    private string? _ticket;

    public RegistroWindow(LauncherCore core)
    {
        InitializeComponent();
        _core = core;
        _registro = new RegistroClient(core.Config);
        Title = T("register_title");
        VerifyButton.Content = T("register_verify");
        StepText.Text = T("register_step_pending");
        ChooseText.Text = T("register_choose_credentials");
        LoginLabel.Text = T("register_login_label");
        PasswordLabel.Text = T("register_password_label");
        RepeatLabel.Text = T("register_repeat_label");
        CreateButton.Content = T("register_create");
        // The config is requested only once the window has loaded.
        Loaded += async (_, _) => await CarregarAsync();
        Closed += (_, _) =>
        {
            // Cancelled before the client is disposed, so pending awaits end as cancellations.
            _fechando.Cancel();
            _registro.Dispose();
        };
    }

    private string T(string key, params object[] arguments) => I18n.T(_core.Config.Language, key, arguments);

    private async Task CarregarAsync()
    {
        _config = await _registro.ConfigAsync(_fechando.Token);
        if (_config is null)
        {
            Headline.Text = T("register_unavailable");
            return;
        }
        if (!_config.Aberto)
        {
            Headline.Text = T("register_closed");
            return;
        }
        Headline.Text = T("register_headline");
        // The subhead depends on whether the service requires the Discord role.
        Subhead.Text = T(_config.ExigeCargo ? "register_subhead_role" : "register_subhead");
        Invite.Text = T("register_invite", _config.Convite);
        VerifyButton.IsEnabled = true;
    }

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        VerifyButton.IsEnabled = false;
        // Hidden again, so a new verification must succeed before credentials can be sent.
        CredentialsPanel.Visibility = Visibility.Collapsed;
        RegistroTicket? ticket;
        try
        {
            (ticket, var motivo) = await _registro.IniciarAsync(_fechando.Token);
            if (ticket is null)
            {
                StepText.Text = motivo ?? T("register_unavailable");
                VerifyButton.IsEnabled = true;
                return;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            StepText.Text = T("register_network_error", ex.Message);
            VerifyButton.IsEnabled = true;
            return;
        }

        StepText.Text = T("register_opening_browser");
        try
        {
            // Shell execution opens the URL in the default browser; the returned Process, if any,
            // is disposed at once.
            Process.Start(new ProcessStartInfo(ticket.Url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            StepText.Text = T("register_browser_failed", ex.Message);
            VerifyButton.IsEnabled = true;
            return;
        }
        _ticket = ticket.Ticket;
        await AguardarAsync(ticket.Ticket);
    }

    /// <summary>Consulta o ticket a cada poucos segundos até ser verificado, negado ou expirar.</summary>
    private async Task AguardarAsync(string ticket)
    {
        StepText.Text = T("register_step_waiting");
        while (true)
        {
            RegistroEstado? estado;
            try
            {
                // The delay comes first, so the first query happens three seconds after the
                // browser opens; a cancellation from the delay or the request ends the loop
                // silently.
                await Task.Delay(IntervaloDeConsulta, _fechando.Token);
                estado = await _registro.EstadoAsync(ticket, _fechando.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // A null state, aguardando or any other value matches no case, so the loop polls
            // again.
            switch (estado?.Estado)
            {
                case RegistroEstado.Verificado:
                    // Shows the verified Discord name, or an empty one when the service sent none.
                    StepText.Text = T("register_step_ok", estado.Discord ?? "");
                    CredentialsPanel.Visibility = Visibility.Visible;
                    return;
                case RegistroEstado.Negado:
                    StepText.Text = T("register_step_denied");
                    VerifyButton.IsEnabled = true;
                    return;
                case RegistroEstado.Expirado:
                    StepText.Text = T("register_expired");
                    VerifyButton.IsEnabled = true;
                    return;
            }
        }
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        if (_config is null || _ticket is null) return;
        var login = LoginBox.Text;
        var senha = PasswordBox.Password;
        // With limits 4 and 16, "abc" fails here, while "abc_1" passes the size check but fails
        // the next one, because an underscore is not an ASCII letter or digit.
        if (login.Length < _config.LoginMinimo || login.Length > _config.LoginMaximo)
            StatusText.Text = T("register_login_size", _config.LoginMinimo, _config.LoginMaximo);
        else if (!login.All(char.IsAsciiLetterOrDigit))
            StatusText.Text = T("register_login_charset");
        else if (senha.Length < _config.SenhaMinima)
            StatusText.Text = T("register_password_size", _config.SenhaMinima);
        else if (senha != RepeatBox.Password)
            StatusText.Text = T("register_password_mismatch");
        else
        {
            CreateButton.IsEnabled = false;
            StatusText.Text = T("register_creating");
            string? motivo;
            try
            {
                // A null result means the account was created; otherwise it is the service's
                // refusal reason.
                motivo = await _registro.ConcluirAsync(_ticket, login, senha, _core.Config.Language, _fechando.Token);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                motivo = T("register_network_error", ex.Message);
            }
            StatusText.Text = motivo ?? T("register_done", login);
            // Stays disabled after success; a refusal or network error re-enables it for another
            // attempt.
            CreateButton.IsEnabled = motivo is not null;
        }
    }
}
