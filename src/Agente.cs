using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SydaTia;

/// <summary>
/// Vias is the copy count; LerLocais fills it with 1 when the server leaves it out.
/// </summary>
public sealed record Local(string Posto, string Nome, string Ajuda, string? Impressora, int Vias);

public sealed class Config
{
    public string Url { get; set; } = "";
    public string Maquina { get; set; } = Environment.MachineName;

    // o código fica guardado cifrado no Windows (DPAPI), não em texto puro
    public string CodigoCifrado { get; set; } = "";
    /// <summary>
    /// Kept out of the JSON so only the encrypted form reaches config.json. DPAPI with CurrentUser
    /// means another Windows user or machine cannot decrypt it; the getter then returns null and
    /// the agent counts as not paired.
    /// </summary>
    [JsonIgnore]
    public string? Codigo
    {
        get
        {
            if (string.IsNullOrEmpty(CodigoCifrado)) return null;
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(CodigoCifrado), null, DataProtectionScope.CurrentUser)); }
            catch { return null; }
        }
        // A null or empty value clears the stored cipher instead of encrypting an empty string.
        set => CodigoCifrado = string.IsNullOrEmpty(value)
            ? ""
            : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
    }

    // o endereço da loja como o gestor digita
    public string Loja { get; set; } = "";

    // vira o endereço completo da loja, com https:// quando não vier o esquema
    public static string? EnderecoDaLoja(string digitado)
    {
        var e = (digitado ?? "").Trim().TrimEnd('/');
        // Empty input returns "" rather than null.
        if (e.Length == 0) return "";
        if (!e.Contains("://"))
            e = "https://" + (e.Contains('.') ? e : e + ".lojas-exemplo.example");
        return new Uri(e).GetLeftPart(UriPartial.Authority);
    }

    private static string Pasta =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelroTia");
    private static string Arquivo => Path.Combine(Pasta, "config.json");
    public static string ArquivoLog => Path.Combine(Pasta, "registro.txt");

    public static Config Ler()
    {
        try
        {
            // A missing, unreadable or malformed file silently yields default settings, which
            // leaves the agent unpaired.
            if (File.Exists(Arquivo))
                return JsonSerializer.Deserialize<Config>(File.ReadAllText(Arquivo)) ?? new Config();
        }
        catch { }
        return new Config();
    }

    public void Gravar()
    {
        Directory.CreateDirectory(Pasta);
        File.WriteAllText(Arquivo, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}

// A trilha do que a impressão andou fazendo, para a gente conferir quando um
// cupom não sai. Fica em %AppData%\TelroTia\registro.txt.
public static class Registro
{
    static readonly object trava = new();
    public static event Action<string>? Novo;

    public static void Anotar(string texto)
    {
        var linha = $"{DateTime.Now:dd/MM HH:mm:ss}  {texto}";
        lock (trava)
        {
            // o arquivo não cresce para sempre: passa de uns 2 MB e é guardado
            // como registro.txt.anterior
            try
            {
                var pasta = Path.GetDirectoryName(Config.ArquivoLog)!;
                Directory.CreateDirectory(pasta);
                var info = new FileInfo(Config.ArquivoLog);
                // The size is checked before appending, so the file can pass 2,000,000 bytes by
                // one line. Rotation replaces any older .anterior file.
                if (info.Exists && info.Length > 2_000_000)
                    File.Move(Config.ArquivoLog, Config.ArquivoLog + ".anterior", overwrite: true);
                File.AppendAllText(Config.ArquivoLog, linha + Environment.NewLine);
            }
            catch { /* registro nunca pode derrubar a impressão */ }
        }
        // Raised outside the lock, on whatever thread called Anotar.
        Novo?.Invoke(linha);
    }
}

// Fala com o servidor da loja. O que vai e o que volta segue o formato do tRPC
// ({ "json": ... }), então aqui a gente embrulha e desembrulha.
public sealed class Servidor
{
    readonly HttpClient http;
    readonly string url;
    public string? Codigo { get; set; }

    public Servidor(string url, string? codigo = null)
    {
        this.url = url.TrimEnd('/');
        Codigo = codigo;
        // The cookie container carries the session from auth.login into later calls on this
        // client, which Parear relies on.
        http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), UseCookies = true })
        {
            Timeout = TimeSpan.FromSeconds(20),
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("TelroTia/" + Versao.Atual);
    }

    public async Task<JsonNode?> Chamar(string rota, object entrada)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, url + "/api/trpc/" + rota);
        req.Content = new StringContent(JsonSerializer.Serialize(new { json = entrada }), Encoding.UTF8, "application/json");
        // o agente declara como origem o próprio endereço da loja
        req.Headers.TryAddWithoutValidation("Origin", url);
        if (!string.IsNullOrEmpty(Codigo)) req.Headers.TryAddWithoutValidation("x-agente-codigo", Codigo);
        using var r = await http.SendAsync(req);
        var corpo = await r.Content.ReadAsStringAsync();
        JsonNode? no;
        try { no = JsonNode.Parse(corpo); } catch { no = null; }

        // o servidor responde erro de aplicação com HTTP 4xx e a mensagem vem
        // dentro do corpo, pronta para mostrar.
        var erro = no?["error"]?["json"]?["message"]?.GetValue<string>();
        // The body's message wins over the status code, so a 4xx with a message reaches the user
        // as that text. Only a failure without one gets the generic status text.
        if (erro != null) throw new ErroDoServidor(erro);
        if (!r.IsSuccessStatusCode) throw new ErroDoServidor($"O servidor respondeu {(int)r.StatusCode}.");
        return no?["result"]?["data"]?["json"];
    }

    /// <summary>Faz o pareamento e devolve o código para gravar na máquina.</summary>
    public async Task<string> Parear(string email, string senha, string maquina)
    {
        await Chamar("auth.login", new { email, senha });
        var res = await Chamar("impressao.agenteParear", new { maquina });
        // Codigo is set only after pairing succeeds; on any error the previous code stays.
        var codigo = (string?)res?["codigo"] ?? throw new ErroDoServidor("O servidor não devolveu o código.");
        Codigo = codigo;
        return codigo;
    }

    public static List<Local> LerLocais(JsonNode? locais)
    {
        // A null or non-array node gives an empty list. Posto and nome are required, and the read
        // throws if either is missing. Ajuda defaults to "" and vias to 1.
        return ((locais as JsonArray) ?? new JsonArray())
            .Select(l => new Local(
                l!["posto"]!.GetValue<string>(),
                l["nome"]!.GetValue<string>(),
                (string?)l["ajuda"] ?? "",
                (string?)l["impressora"],
                (int?)l["vias"] ?? 1))
            .ToList();
    }
}

public sealed class ErroDoServidor : Exception
{
    public ErroDoServidor(string mensagem) : base(mensagem) { }
}
