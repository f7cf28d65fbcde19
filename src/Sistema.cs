/*
 * Keeps the agent connected to the store and prints what the store sends. Iniciar starts a
 * background loop that reports the version and installed printers every 30 seconds, which
 * refreshes Locais. On each pass the loop also asks for up to five coupons and prints each on a
 * Windows queue or on a network printer. Every coupon's result is confirmed back to the store.
 * Failures stretch the wait between passes, a refused code ends the loop, and Mudou signals
 * whenever Situacao or Locais may have changed.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace SydaTia;

public sealed class Agente
{
    public event Action? Mudou;
    public List<Local> Locais { get; private set; } = new();
    public string Situacao { get; private set; } = "Desconectado";

    private readonly Config cfg;
    private Servidor? srv;
    private CancellationTokenSource? cts;

    public Agente(Config cfg) => this.cfg = cfg;

    /// <summary>
    /// A code that fails to decrypt reads as null, so it counts as not paired.
    /// </summary>
    public bool Pareado => !string.IsNullOrEmpty(cfg.Codigo) && !string.IsNullOrEmpty(cfg.Url);

    public void Iniciar()
    {
        // Any earlier loop is cancelled first, so calling Iniciar again never leaves two loops
        // polling.
        Parar();
        if (!Pareado) { Situacao = "Entre com a loja para começar"; Mudou?.Invoke(); return; }
        srv = new Servidor(cfg.Url, cfg.Codigo);
        cts = new CancellationTokenSource();
        // The loop runs on the thread pool, so Mudou is raised from there and not from the UI
        // thread.
        _ = Task.Run(() => Ciclo(cts.Token));
    }

    /// <summary>
    /// Only signals cancellation: the loop stops at its next check or while it is waiting, and a
    /// pass already running finishes.
    /// </summary>
    public void Parar() { cts?.Cancel(); cts = null; }

    public async Task Sinal()
    {
        if (srv == null) return;
        var res = await srv.Chamar("impressao.agenteSinal",
            new { versao = Versao.Atual, instaladas = ImpressoraWindows.Instaladas() });
        // A missing or non-array "locais" yields an empty list, replacing the old entries rather
        // than keeping them.
        Locais = Servidor.LerLocais(res?["locais"]);
    }

    public async Task GravarLocais(IEnumerable<object> locais)
    {
        if (srv == null) throw new InvalidOperationException("Entre com a loja primeiro.");
        var res = await srv.Chamar("impressao.agenteGravarLocais", new { locais });
        // Locais is replaced with the list the server sends back, not with what was sent.
        Locais = Servidor.LerLocais(res?["locais"]);
        Mudou?.Invoke();
    }

    // O coração do programa: pega os cupons da loja e manda para a impressora.
    // Se a conexão cai, o ciclo espera um pouco mais a cada falha e tenta de novo.
    private async Task Ciclo(CancellationToken ct)
    {
        // MinValue makes the very first pass send the signal at once.
        var proximoSinal = DateTime.MinValue;
        int falhas = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (DateTime.Now >= proximoSinal)
                {
                    await Sinal();
                    proximoSinal = DateTime.Now.AddSeconds(30);
                }

                // srv is always set by Iniciar before this loop starts.
                var pegos = await srv!.Chamar("impressao.agentePegar", new { quantos = 5 });
                foreach (var c in (pegos?["cupons"] as JsonArray) ?? new JsonArray())
                    await Entregar(c!);

                if (falhas > 0) Registro.Anotar("Conexão com a loja de volta.");
                falhas = 0;
                Situacao = "Conectado · " + DateTime.Now.ToString("HH:mm:ss");
            }
            catch (ErroDoServidor ex) when (ex.Message.Contains("recusado") || ex.Message.Contains("sem código"))
            {
                // Refusal is recognised only by the words "recusado" or "sem código" in the
                // server's message.
                Situacao = "Código recusado pela loja: entre de novo";
                Registro.Anotar(ex.Message);
                Mudou?.Invoke();
                break; // não adianta insistir: o gestor precisa entrar outra vez
            }
            catch (Exception ex)
            {
                // Only the first failure in a run is logged, so a long outage writes one line.
                if (falhas++ == 0) Registro.Anotar("Sem conexão com a loja: " + ex.Message);
                Situacao = "Sem conexão com a loja, tentando de novo…";
            }
            Mudou?.Invoke();
            // After a success the wait is 2 s. After failures it is 2 s per failure, capped at 30
            // s, e.g. 3 failures wait 6 s and 15 or more wait 30 s. Cancelling throws out of the
            // delay and ends the loop.
            try { await Task.Delay(falhas > 0 ? Math.Min(30, 2 * falhas) * 1000 : 2_000, ct); }
            catch { break; }
        }
    }

    private async Task Entregar(JsonNode c)
    {
        int id = (int)c["id"]!;
        byte[] dados = Convert.FromBase64String((string)c["conteudo"]!);
        // Copies are forced into 1 to 5, so 0 becomes 1 and 9 becomes 5; a missing value means 1.
        int vias = Math.Clamp((int?)c["vias"] ?? 1, 1, 5);
        var posto = (string?)c["posto"];
        // The name falls back to the raw posto, then to "Rede" when there is no posto.
        var nomeLocal = Locais.FirstOrDefault(l => l.Posto == posto)?.Nome ?? posto ?? "Rede";
        try
        {
            // A coupon with a posto goes to a Windows queue; one without goes to the network
            // printer at ip and porta.
            if (posto != null)
            {
                var fila = (string?)c["impressoraWindows"];
                if (string.IsNullOrEmpty(fila))
                    throw new InvalidOperationException("O local " + nomeLocal + " está sem impressora.");
                for (int via = 0; via < vias; via++)
                    ImpressoraWindows.Imprimir(fila, dados, "TelroTia " + nomeLocal);
                Registro.Anotar($"{nomeLocal}: cupom {id} impresso em {fila}" +
                    (vias > 1 ? $" ({vias} vias)" : ""));
            }
            else
            {
                var ip = (string)c["ip"]!; int porta = (int?)c["porta"] ?? 9100;
                for (int via = 0; via < vias; via++)
                    await ImpressoraRede.Imprimir(ip, porta, dados);
                Registro.Anotar($"Rede {ip}: cupom {id} impresso");
            }
            // An ErroDoServidor here is not caught below, so it reaches Ciclo as a connection
            // failure or refusal.
            await srv!.Chamar("impressao.agenteConfirmar", new { id, ok = true });
        }
        catch (Exception ex) when (ex is not ErroDoServidor)
        {
            // Falhou na impressora: avisa a loja com o motivo.
            var motivo = ex.Message.Length > 290 ? ex.Message[..290] : ex.Message;
            // The reason is cut to 290 characters before it is logged and sent.
            Registro.Anotar($"{nomeLocal}: cupom {id} não saiu — {motivo}");
            await srv!.Chamar("impressao.agenteConfirmar", new { id, ok = false, motivo });
        }
    }
}

public static class Versao
{
    /// <summary>
    /// Sent in the User-Agent header and in each signal.
    /// </summary>
    public const string Atual = "1.1.0";
}

// Impressora instalada no Windows: os bytes vão crus (RAW) para a fila, pelo spooler.
public static class ImpressoraWindows
{
    /// <summary>
    /// These names are what Sinal reports to the store as the installed printers.
    /// </summary>
    public static List<string> Instaladas() =>
        System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().ToList();

    public static void Imprimir(string fila, byte[] dados, string documento)
    {
        // If opening fails, the exception comes before the try, so ClosePrinter is not called on
        // an invalid handle.
        Passo(OpenPrinter(fila, out var h, IntPtr.Zero));
        try
        {
            // Level 1 with datatype RAW makes the spooler pass the bytes to the printer unchanged.
            Passo(StartDocPrinter(h, 1, new DocInfo1 { Nome = documento, Tipo = "RAW" }));
            // If a page step fails, the document is ended before rethrowing; the finally block
            // still closes the handle.
            try
            {
                Passo(StartPagePrinter(h));
                Passo(WritePrinter(h, dados, dados.Length, out _));
                Passo(EndPagePrinter(h));
            }
            catch { EndDocPrinter(h); throw; }
            Passo(EndDocPrinter(h));
        }
        finally { ClosePrinter(h); }
    }

    // passo que falha vira exceção com o motivo que o Windows dá
    static void Passo(bool ok) { if (!ok) throw new System.ComponentModel.Win32Exception(); }

    const string Spooler = "winspool.drv";
    /// <summary>
    /// The field order matches DOC_INFO_1: document name, output file, then datatype. Arquivo is
    /// left null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    sealed class DocInfo1 { public string? Nome; public string? Arquivo; public string? Tipo; }

    /// <summary>
    /// SetLastError keeps the Windows error code so that Passo's Win32Exception can report the
    /// reason.
    /// </summary>
    [DllImport(Spooler, CharSet = CharSet.Auto, SetLastError = true)] static extern bool OpenPrinter(string nome, out IntPtr h, IntPtr padrao);
    [DllImport(Spooler, CharSet = CharSet.Auto, SetLastError = true)] static extern bool StartDocPrinter(IntPtr h, int nivel, DocInfo1 doc);
    [DllImport(Spooler, SetLastError = true)] static extern bool StartPagePrinter(IntPtr h);
    [DllImport(Spooler, SetLastError = true)] static extern bool WritePrinter(IntPtr h, byte[] dados, int tamanho, out int escritos);
    [DllImport(Spooler, SetLastError = true)] static extern bool EndPagePrinter(IntPtr h);
    [DllImport(Spooler, SetLastError = true)] static extern bool EndDocPrinter(IntPtr h);
    [DllImport(Spooler, SetLastError = true)] static extern bool ClosePrinter(IntPtr h);
}
