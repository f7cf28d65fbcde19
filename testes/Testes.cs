/*
 * Runs the real Agente, Servidor and Config end to end against the in-process Loja stub, each test
 * on a fresh loopback port. A raw TCP listener on port 9101 collects the bytes that printing
 * delivers there. Pareado logs in with the stub's credentials, starts an agent and waits until it
 * reports Conectado. Tests then drive it by queuing coupons over HTTP and polling the stub's
 * state, the agent's Situacao or the collected bytes through Esperar. The static constructor
 * points XDG_CONFIG_HOME at a temp folder, so config and log files written here stay out of the
 * user's own.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SydaTia.Stubs;
using Xunit;

namespace SydaTia.Testes;

// Os trabalhos do TelroTia de ponta a ponta, com a loja de mentira e o CUPS.
public sealed class Trabalhos
{
    /// <summary>
    /// Incremented atomically before use, so the first store opens on 5091 and parallel tests never
    /// share a port.
    /// </summary>
    static int porta = 5090;
    static Trabalhos() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "telrotia-testes"));

    /// <summary>
    /// SpinUntil gives false after 20 000 ms without the condition holding, and Assert.True turns
    /// that into a test failure.
    /// </summary>
    static void Esperar(Func<bool> ok) => Assert.True(SpinWait.SpinUntil(ok, 20_000));

    static async Task<(Loja, Agente, Config)> Pareado()
    {
        var url = "http://127.0.0.1:" + Interlocked.Increment(ref porta);
        var loja = new Loja(url + "/");
        // The code comes from a real login-and-pair round trip, so the agent authenticates with a
        // code the stub has registered.
        var cfg = new Config { Url = url, Codigo = await new Servidor(url).Parear("gestor@loja.example", "cupom2026", "PC") };
        var agente = new Agente(cfg);
        agente.Iniciar();
        Esperar(() => agente.Situacao.StartsWith("Conectado"));
        return (loja, agente, cfg);
    }

    // o que chega na porta 9101, a da fila Cozinha, por conexão
    static readonly List<byte[]> cozinha = new();
    /// <summary>
    /// Started during type initialization and never stopped. Each accepted connection is read until
    /// the client closes it and stored as one byte array.
    /// </summary>
    static readonly Task ouvinte = Task.Run(async () =>
    {
        var ouvinte = new TcpListener(IPAddress.Loopback, 9101);
        ouvinte.Start();
        while (true)
        {
            using var c = await ouvinte.AcceptTcpClientAsync();
            var m = new MemoryStream();
            await c.GetStream().CopyToAsync(m);
            lock (cozinha) cozinha.Add(m.ToArray());
        }
    });

    /// <summary>
    /// Requires an exact count, e.g. vezes 2 means exactly two connections with matching bytes, one
    /// per copy.
    /// </summary>
    static bool Chegou(Func<byte[], bool> ok, int vezes = 1) { lock (cozinha) return cozinha.Count(ok) == vezes; }

    /// <summary>
    /// UploadString sends a POST, which the stub's /cupons route turns into a waiting coupon.
    /// </summary>
    static void Enfileirar(Config cfg, string json) => new WebClient { Encoding = Encoding.UTF8 }.UploadString(cfg.Url + "/cupons", json);

    [Fact]
    public async Task Abre_na_bandeja_e_o_agente_fala_com_a_loja()
    {
        var (loja, agente, cfg) = await Pareado();
        // Stops the test's own agent and clears Versao, so only a Sinal from the launched process
        // can set it to the expected version.
        agente.Parar();
        loja.Versao = null;
        // Saves the paired URL and code where the launched executable will read them.
        cfg.Gravar();
        using var p = Process.Start("mono", "TelroTia.exe --bandeja");
        Esperar(() => loja.Versao == "1.1.0");
        p.Kill();
        Assert.Contains("TelroTia 1.1.0 aberto", File.ReadAllText(Config.ArquivoLog));
    }

    [Fact]
    public async Task Entrar_com_o_endereco_como_o_gestor_digita_e_a_senha_errada()
    {
        Assert.Equal("", Config.EnderecoDaLoja("  "));
        // Surrounding spaces and the trailing slash are dropped, and a bare name becomes an https
        // subdomain.
        Assert.Equal("https://centro.lojas-exemplo.example", Config.EnderecoDaLoja(" centro/ "));
        // A full URL keeps scheme, host and port but loses its path.
        Assert.Equal("http://127.0.0.1:5080", Config.EnderecoDaLoja("http://127.0.0.1:5080/painel"));
        var (_, _, cfg) = await Pareado();
        var erro = await Assert.ThrowsAsync<ErroDoServidor>(() => new Servidor(cfg.Url).Parear("gestor@loja.example", "errada", "PC"));
        Assert.Equal("E-mail ou senha incorretos.", erro.Message);
    }

    [Fact]
    public async Task Sinal_leva_as_impressoras_e_traz_os_locais_como_foram_gravados()
    {
        var (loja, agente, _) = await Pareado();
        Assert.Equal(new[] { "Cozinha", "Bar" }, agente.Locais.Select(l => l.Nome));
        Assert.Contains("Cozinha", loja.Instaladas!.AsArray().Select(i => (string)i));
        await agente.GravarLocais(new[] { new { posto = "cozinha", impressora = "Cozinha", vias = 2 } });
        await agente.Sinal();
        // After saving, a new Sinal must return the chosen printer and 2 copies for the kitchen
        // location.
        Assert.Equal(new Local("cozinha", "Cozinha", "Pratos e porções dos pedidos.", "Cozinha", 2), agente.Locais[0]);
    }

    [Fact]
    public async Task Cupons_saem_na_fila_do_posto_ou_na_rede_e_sao_confirmados()
    {
        var (loja, agente, cfg) = await Pareado();
        // Fantasma is not an installed printer, so the bar coupon must fail with a reason, while
        // the kitchen prints 2 copies.
        await agente.GravarLocais(new[] { new { posto = "cozinha", impressora = "Cozinha", vias = 2 }, new { posto = "bar", impressora = "Fantasma", vias = 1 } });
        Enfileirar(cfg, "{\"posto\":\"cozinha\",\"texto\":\"Mesa 4: 2 pastéis\"}");
        Enfileirar(cfg, "{\"posto\":\"bar\",\"texto\":\"Mesa 4: 1 suco\"}");
        // This coupon names an address and port instead of a location, so it goes straight to the
        // 9101 listener.
        Enfileirar(cfg, "{\"ip\":\"127.0.0.1\",\"porta\":9101,\"texto\":\"Balcão 3\"}");
        string Estado(int i) => (string)loja.Cupons[i]["estado"];
        // Indexes follow queuing order, because the stub appends each coupon to its list as it
        // arrives.
        Esperar(() => Estado(0) == "impresso" && Estado(1) == "falhou" && Estado(2) == "impresso");
        Assert.NotEmpty((string)loja.Cupons[1]["motivo"]);
        Esperar(() => Chegou(Encoding.UTF8.GetBytes("Mesa 4: 2 pastéis").SequenceEqual, 2) && Chegou(Encoding.UTF8.GetBytes("Balcão 3").SequenceEqual));
    }

    [Fact]
    public async Task Sem_a_loja_avisa_e_volta_quando_ela_volta()
    {
        var (loja, agente, _) = await Pareado();
        // Stopping the listener makes the agent's requests fail until Abrir starts it again on the
        // same prefix.
        loja.Fechar();
        Esperar(() => agente.Situacao == "Sem conexão com a loja, tentando de novo…");
        loja.Abrir();
        Esperar(() => agente.Situacao.StartsWith("Conectado"));
    }

    [Fact]
    public async Task Codigo_recusado_para_o_ciclo()
    {
        var (_, _, cfg) = await Pareado();
        // A code the stub never issued, so every authenticated route answers with a refusal.
        var agente = new Agente(new Config { Url = cfg.Url, Codigo = "inventado" });
        agente.Iniciar();
        Esperar(() => agente.Situacao == "Código recusado pela loja: entre de novo");
    }

    [Fact]
    public void Teste_de_impressao_sai_na_impressora_escolhida()
    {
        ImpressoraWindows.Imprimir("Cozinha", CupomTeste.Montar("Cozinha", "Cozinha"), "TelroTia teste");
        Esperar(() => Chegou(r => Encoding.ASCII.GetString(r).Contains("Local: Cozinha")));
    }

    [Fact]
    public void Registro_avisa_cada_linha_e_guarda_o_arquivo_grande_como_anterior()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Config.ArquivoLog));
        // Fills the log with 2 000 001 zero bytes. After one Anotar, that whole file must sit in
        // .anterior and the new log must end with the new line.
        File.WriteAllBytes(Config.ArquivoLog, new byte[2_000_001]);
        var linhas = new List<string>();
        // Subscribing only around the call keeps notes from other tests out of the list, so Single
        // can hold.
        Registro.Novo += linhas.Add;
        Registro.Anotar("cupom 7 impresso");
        Registro.Novo -= linhas.Add;
        Assert.EndsWith("cupom 7 impresso", linhas.Single());
        Assert.Equal(2_000_001, new FileInfo(Config.ArquivoLog + ".anterior").Length);
        Assert.EndsWith("cupom 7 impresso" + Environment.NewLine, File.ReadAllText(Config.ArquivoLog));
    }
}
