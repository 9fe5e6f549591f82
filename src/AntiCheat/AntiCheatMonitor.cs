/*
 * Runs a background loop that, on each pass, refreshes a rule set from the server when it is
 * stale, sends a heartbeat, and, if a game process is running, scans it with those rules and
 * reports any findings as an alert. Iniciar starts the loop at most once. Between passes the loop
 * waits for the rule interval, or less if JogoIniciado releases the semaphore. A heartbeat
 * signature that differs from the known one forces a rule refetch on the next pass. Failures go to
 * a local log file rather than stopping the loop, and Dispose cancels the loop before releasing
 * its resources.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MetalLauncher.AntiCheat;

public sealed class AntiCheatMonitor : IDisposable
{
    /// <summary>
    /// Cached rules older than this are fetched again at the start of a pass.
    /// </summary>
    private static readonly TimeSpan IdadeMaximaDasRegras = TimeSpan.FromMinutes(30);

    private readonly LauncherCore _core;
    private readonly AntiCheatClient _cliente;
    private readonly CancellationTokenSource _cancelamento = new();
    /// <summary>
    /// Fixed for the monitor's lifetime and sent with every heartbeat and alert, as 32 hex digits
    /// with no hyphens ("N" format).
    /// </summary>
    private readonly string _sessao = Guid.NewGuid().ToString("N");
    private readonly string _versao;
    private readonly string _log;
    private Task? _laco;

    private AntiCheatRuleSet _regras = AntiCheatRuleSet.Vazio;
    /// <summary>
    /// MinValue makes the first pass fetch rules, and setting it back to MinValue forces a refetch.
    /// </summary>
    private DateTime _regrasEm = DateTime.MinValue;
    private string _assinaturaConhecida = "";
    /// <summary>
    /// The maximum count of 1 collapses repeated JogoIniciado calls into one wake-up, and a second
    /// Release throws SemaphoreFullException, which is swallowed there.
    /// </summary>
    private readonly SemaphoreSlim _acordar = new(0, 1);

    public AntiCheatMonitor(LauncherCore core, AntiCheatClient? cliente = null)
    {
        _core = core;
        _cliente = cliente ?? new AntiCheatClient(core.Config, null);
        _versao = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0";
        _log = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ProjectMetal",
            "anticheat.log");
    }

    public bool JogoAberto { get; private set; }

    public void Iniciar()
    {
        // A second call does nothing, and no loop starts when the client reports it is
        // unavailable.
        if (_laco is not null || !_cliente.Disponivel)
        {
            return;
        }

        _laco = Task.Run(() => LacoAsync(_cancelamento.Token));
    }

    /// <summary>O launcher confirma que o processo do jogo apareceu, sem esperar o intervalo da próxima volta.</summary>
    public void JogoIniciado()
    {
        try
        {
            _acordar.Release();
        }
        catch (SemaphoreFullException) { }
        catch (ObjectDisposedException) { }
    }

    private async Task LacoAsync(CancellationToken cancelamento)
    {
        while (!cancelamento.IsCancellationRequested)
        {
            // The interval is read before the pass so a failed pass still has a wait, then read
            // again after success because the pass may have loaded new rules.
            var intervalo = _regras.Intervalo;
            try
            {
                await UmaVoltaAsync(cancelamento);
                intervalo = _regras.Intervalo;
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception erro)
            {
                Registrar($"falha na volta: {erro.GetType().Name}: {erro.Message}");
            }

            try
            {
                // Returns early when JogoIniciado releases the semaphore, and cancellation ends
                // the loop.
                await _acordar.WaitAsync(intervalo, cancelamento);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task UmaVoltaAsync(CancellationToken cancelamento)
    {
        await AtualizarRegrasAsync(cancelamento);

        var (pid, pasta) = _core.RunningGame();
        JogoAberto = pid > 0;

        var resposta = await _cliente.HeartbeatAsync(
            MachineId.Value, _versao, _sessao, JogoAberto, cancelamento);
        if (resposta is null)
        {
            Registrar("heartbeat nao chegou ao servidor");
            return;
        }

        // An empty signature is ignored, so only an actual change triggers a refetch.
        if (!string.IsNullOrEmpty(resposta.Assinatura)
            && resposta.Assinatura != _assinaturaConhecida)
        {
            // O servidor trocou as regras no meio da sessão: a checagem
            // desta volta ainda é com o mapa antigo.
            _regrasEm = DateTime.MinValue;
        }

        if (!JogoAberto)
        {
            AntiCheatInjecao.Esquecer();
            return;
        }

        // The scan runs on the thread pool, and the token only keeps it from starting if
        // cancellation has already been requested.
        var achados = await Task.Run(() => AntiCheatScanner.Varrer(_regras, pid, pasta), cancelamento);
        if (achados.Count == 0)
        {
            return;
        }

        // Only the first five findings are listed, though the count covers all of them.
        Registrar($"{achados.Count} achado(s): "
                  + string.Join(", ", achados.Take(5)
                      .Select(a => $"{a.Regra}:{a.Nome}")));

        if (!await _cliente.AlertaAsync(MachineId.Value, _versao, _sessao, true, achados, cancelamento))
        {
            Registrar("alerta nao chegou ao servidor");
        }
    }

    private async Task AtualizarRegrasAsync(CancellationToken cancelamento)
    {
        if (DateTime.UtcNow - _regrasEm < IdadeMaximaDasRegras)
        {
            return;
        }

        var regras = await _cliente.RegrasAsync(cancelamento);
        if (regras is null)
        {
            // Sem regras ainda: nova tentativa em dois minutos, não a cada volta até o
            // endpoint responder.
            _regrasEm = DateTime.UtcNow - IdadeMaximaDasRegras + TimeSpan.FromMinutes(2);
            return;
        }

        _regras = regras;
        _regrasEm = DateTime.UtcNow;
        // The log line is written only when the signature changes, not on every refresh.
        if (regras.Assinatura != _assinaturaConhecida)
        {
            _assinaturaConhecida = regras.Assinatura;
            Registrar($"regras {regras.Assinatura} · {regras.Regras.Count} assinatura(s)");
        }
    }

    /// <summary>
    /// Sempre tenta gravar e engole falta de disco: o registro de erro não pode derrubar o monitor.
    /// </summary>
    private void Registrar(string mensagem)
    {
        try
        {
            var arquivo = new FileInfo(_log);
            arquivo.Directory?.Create();
            // Past 256 KiB (262144 bytes) the log is deleted and starts over instead of growing.
            if (arquivo.Exists && arquivo.Length > 256 * 1024)
            {
                arquivo.Delete();
            }

            File.AppendAllText(_log, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {mensagem}{Environment.NewLine}");
        }
        catch (Exception erro) when (erro is IOException or UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        _cancelamento.Cancel();
        try
        {
            // Waits at most two seconds, and exceptions from a canceled or faulted loop task are
            // ignored.
            _laco?.Wait(TimeSpan.FromSeconds(2));
        }
        catch (Exception erro) when (erro is AggregateException or OperationCanceledException) { }
        _cliente.Dispose();
        _cancelamento.Dispose();
        _acordar.Dispose();
    }
}
