/*
 * The constructor fills the host box and the language list from the core's config, and shows the
 * account button only when the registration client reports it available. When the window loads, it
 * starts the anti-cheat monitor and runs the server check and the self-update side by side. Each
 * handler writes its change to core.Config and saves it before acting, and every text comes
 * through T in the config's language, so ApplyTexts reruns after the language or the client
 * changes. After a successful launch, the window minimizes, polls every five seconds until no game
 * runs, then closes, and closing disposes the monitor.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using MetalLauncher.AntiCheat;
using Microsoft.Win32;

namespace MetalLauncher;

/// <summary>
/// The launcher's window: server check, language, client, PLAY NOW, and beside them the
/// launcher's own update, the anti-cheat monitor and the way to the registration window.
/// </summary>
public partial class MainWindow : Window
{
    private readonly LauncherCore _core;
    /// <summary>
    /// Created in the constructor, started on Loaded, told of each started game in Play_Click and
    /// disposed on Closed.
    /// </summary>
    private readonly AntiCheatMonitor _monitor;

    public MainWindow(LauncherCore core)
    {
        InitializeComponent();
        _core = core;
        _monitor = new AntiCheatMonitor(core);
        HostBox.Text = core.Config.Host;
        // Each item carries its LanguageOption in Tag; ApplyTexts fills the visible Content, and
        // Language_Changed reads the Tag back.
        foreach (var language in Languages.Selectable)
            LanguageList.Items.Add(new ComboBoxItem { Tag = language });
        // This client is used only to read Disponivel and is disposed at once; RegistroWindow
        // builds its own.
        using (var registro = new RegistroClient(core.Config))
            CreateAccountButton.Visibility = registro.Disponivel ? Visibility.Visible : Visibility.Collapsed;
        ApplyTexts();
        // Selects the position of the configured language among the selectable ones; a language
        // that is not selectable gives -1, which leaves nothing selected.
        LanguageList.SelectedIndex = Languages.Selectable.ToList().IndexOf(Languages.Get(core.Config.Language));
        if (LauncherCore.RunningFromTemporaryFolder()) StatusText.Text = T("running_from_archive");

        Loaded += async (_, _) =>
        {
            _monitor.Iniciar();
            // Both tasks run on the UI thread and interleave at their awaits: the server check
            // writes ServerStatus and the update writes StatusText.
            await Task.WhenAll(CheckServerAsync(), SelfUpdateAsync());
        };
        Closed += (_, _) => _monitor.Dispose();
    }

    /// <summary>
    /// Reads Config.Language on every call, so texts follow the latest saved language.
    /// </summary>
    private string T(string key, params object[] arguments) => I18n.T(_core.Config.Language, key, arguments);

    /// <summary>Every fixed text in the chosen language; run again when it changes.</summary>
    private void ApplyTexts()
    {
        Title = T("window_title");
        Showcase.SetTexts(T("showcase_caption"), T("showcase_reroll"));
        ServerLabel.Text = T("server");
        TestButton.Content = T("test");
        LanguageLabel.Text = T("game_language");
        foreach (ComboBoxItem item in LanguageList.Items)
        {
            var language = (LanguageOption)item.Tag;
            item.Content = $"{language.Display} · {I18n.LanguageDescription(_core.Config.Language, language.Id)}";
        }
        ClientLabel.Text = T("client");
        ChangeButton.Content = T("change");
        ClientPath.Text = string.IsNullOrWhiteSpace(_core.Config.ClientExe)
            ? T("client_not_configured")
            : _core.Config.ClientExe;
        // Tied to IsEnabled so that rerunning ApplyTexts during a launch keeps showing
        // "preparing".
        PlayButton.Content = PlayButton.IsEnabled ? T("play_now") : T("preparing");
        AntivirusButton.Content = T("antivirus_fix");
        CreateAccountButton.Content = T("create_account");
    }

    private async Task CheckServerAsync()
    {
        ServerStatus.Text = T("checking");
        // Checks the host as typed in the box, not the saved one, so Test works on an unsaved
        // host.
        ServerStatus.Text = await _core.IsServerOnlineAsync(HostBox.Text.Trim())
            ? T("server_online")
            : T("server_offline");
    }

    private async void Test_Click(object sender, RoutedEventArgs e) => await CheckServerAsync();

    private void Language_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores an empty selection or an item without a LanguageOption in its Tag.
        if (LanguageList.SelectedItem is not ComboBoxItem { Tag: LanguageOption language }) return;
        // Saved before ApplyTexts, because T reads the language from the config.
        _core.Config.Language = language.Id;
        _core.Config.Save();
        ApplyTexts();
        LanguageStatus.Text = _core.InspectLanguage(language.Id).Message;
    }

    private void Change_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = T("dialog_title"), Filter = T("dialog_filter") };
        if (dialog.ShowDialog(this) != true) return;
        _core.Config.ClientExe = dialog.FileName;
        // The client's folder comes from the chosen file; it stays empty when GetDirectoryName
        // returns null.
        _core.Config.ClientDirectory = Path.GetDirectoryName(dialog.FileName) ?? "";
        _core.Config.Save();
        ApplyTexts();
        LanguageStatus.Text = _core.InspectLanguage(_core.Config.Language).Message;
        StatusText.Text = T("client_selected");
    }

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        // The typed host is saved even if the launch then fails.
        _core.Config.Host = HostBox.Text.Trim();
        _core.Config.Save();
        // Disabled while awaiting the launch, so a second click cannot start a second launch.
        PlayButton.IsEnabled = false;
        PlayButton.Content = T("preparing");
        // Hidden first, so it shows again only if this launch sets AntivirusBlockedFolder.
        AntivirusButton.Visibility = Visibility.Collapsed;
        var language = Languages.Get(_core.Config.Language);
        var (ok, error) = await _core.LaunchAsync(
            _core.Config.Host, language.Id, new Progress<string>(text => StatusText.Text = text));
        PlayButton.IsEnabled = true;
        PlayButton.Content = T("play_now");
        if (_core.AntivirusBlockedFolder is not null) AntivirusButton.Visibility = Visibility.Visible;
        if (!ok)
        {
            StatusText.Text = error ?? T("launch_default_error");
            return;
        }

        StatusText.Text = T("game_started", language.Display);
        _monitor.JogoIniciado();
        // As game_started promises: the launcher waits in the background and closes with the game.
        WindowState = WindowState.Minimized;
        // RunningGame runs on the thread pool; a Pid of 0 ends the wait, otherwise the check
        // repeats five seconds later.
        while ((await Task.Run(_core.RunningGame)).Pid != 0)
            await Task.Delay(TimeSpan.FromSeconds(5));
        Close();
    }

    private async void Antivirus_Click(object sender, RoutedEventArgs e)
    {
        if (_core.AntivirusBlockedFolder is not { } folder) return;
        AntivirusButton.IsEnabled = false;
        StatusText.Text = T("antivirus_allow_working");
        var language = _core.Config.Language;
        // Allow blocks until PowerShell exits, so it runs off the UI thread and the window keeps
        // responding.
        StatusText.Text = await Task.Run(() => Antivirus.Allow(folder, language));
        AntivirusButton.IsEnabled = true;
    }

    private void CreateAccount_Click(object sender, RoutedEventArgs e) =>
        new RegistroWindow(_core) { Owner = this }.ShowDialog();

    /// <summary>Replaces the launcher with a newer one from the update server, and restarts it.</summary>
    private async Task SelfUpdateAsync()
    {
        using var updater = new SelfUpdater(_core.Config);
        LauncherUpdateInfo? info;
        try
        {
            // Only network failures and timeouts become a status message; a null result means
            // there is no update.
            info = await updater.CheckAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            StatusText.Text = T("launcher_update_failed", ex.Message);
            return;
        }
        if (info is null) return;

        var found = T("launcher_update_found", info.Version);
        StatusText.Text = found;
        // Percent is shown without decimals, so a report of 42.7 reads as "… 43%".
        var result = await updater.ApplyAsync(info, new Progress<double>(percent => StatusText.Text = $"{found} {percent:0}%"));
        if (!result.Success)
        {
            // When a file vanished, the message names it and the launcher's own folder; otherwise
            // it shows the error, or an empty one.
            StatusText.Text = result.VanishedFile is not null
                ? T("update_antivirus", result.VanishedFile, Path.GetDirectoryName(Environment.ProcessPath) ?? "")
                : T("launcher_update_failed", result.Error ?? "");
            return;
        }

        StatusText.Text = T("launcher_update_restart");
        // A null result is treated as a successful restart, so this instance shuts down; any other
        // result leaves it running with a notice.
        if (SelfUpdater.TryRestart() is null)
        {
            Application.Current.Shutdown();
            return;
        }
        StatusText.Text = T("launcher_update_restart_failed", Path.GetFileName(Environment.ProcessPath) ?? "");
    }
}
