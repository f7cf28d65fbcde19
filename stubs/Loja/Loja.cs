// Stand-in for the store's server: the tRPC routes that TelroTia calls, in memory,
// with the data of loja.json, and POST/GET /cupons to queue coupons and see them.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace SydaTia.Stubs;

public sealed class Loja
{
    // o que veio em POST /cupons, com id, conteudo, estado e motivo
    public readonly List<JsonObject> Cupons = new();
    public string? Versao;
    public JsonNode? Instaladas;
    readonly HttpListener ouvinte = new();
    readonly JsonNode dados = JsonNode.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "loja.json")))!;
    readonly HashSet<string> sessoes = new(), codigos = new();
    JsonArray Locais => dados["locais"]!.AsArray();

    public Loja(string prefixo) { ouvinte.Prefixes.Add(prefixo); Abrir(); }

    public static void Main(string[] args)
    {
        new Loja(args.FirstOrDefault() ?? "http://127.0.0.1:5080/");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Abrir() { ouvinte.Start(); new Thread(Atender) { IsBackground = true }.Start(); }
    public void Fechar() => ouvinte.Stop();

    void Atender()
    {
        while (ouvinte.IsListening)
        {
            HttpListenerContext c;
            try { c = ouvinte.GetContext(); } catch { return; }
            JsonNode? resposta;
            try { resposta = Responder(c); }
            catch (Exception ex)
            {
                c.Response.StatusCode = 400;
                resposta = new JsonObject { ["error"] = new JsonObject { ["json"] = new JsonObject { ["message"] = ex.Message } } };
            }
            var bytes = Encoding.UTF8.GetBytes(resposta?.ToJsonString() ?? "null");
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
            c.Response.Close();
        }
    }

    JsonNode? Responder(HttpListenerContext c)
    {
        var corpo = c.Request.HasEntityBody ? JsonNode.Parse(new StreamReader(c.Request.InputStream).ReadToEnd()) : null;
        var rota = c.Request.Url!.AbsolutePath.Replace("/api/trpc/", "").Replace("impressao.agente", "");
        if (rota == "/cupons" && corpo is JsonObject novo)
        {
            novo["id"] = Cupons.Count + 1;
            novo["conteudo"] = Convert.ToBase64String(Encoding.UTF8.GetBytes((string?)novo["texto"] ?? ""));
            novo["estado"] = "esperando";
            Cupons.Add(novo);
        }
        if (rota == "/cupons") return new JsonArray(Cupons.Select(x => x.DeepClone()).ToArray());
        var e = corpo?["json"];
        var codigo = c.Request.Headers["x-agente-codigo"];
        if (rota is not ("auth.login" or "Parear"))
        {
            if (string.IsNullOrEmpty(codigo)) throw new Exception("Agente sem código: pareie de novo.");
            if (!codigos.Contains(codigo)) throw new Exception("Código do agente recusado.");
        }
        JsonNode? saida = null;
        switch (rota)
        {
            case "auth.login":
                if ((string?)e?["email"] != (string?)dados["email"] || (string?)e?["senha"] != (string?)dados["senha"])
                    throw new Exception("E-mail ou senha incorretos.");
                var sessao = Guid.NewGuid().ToString("N");
                sessoes.Add(sessao);
                c.Response.AppendHeader("Set-Cookie", "sessao=" + sessao + "; Path=/");
                break;
            case "Parear":
                if (!sessoes.Contains(c.Request.Cookies["sessao"]?.Value ?? "")) throw new Exception("Entre com e-mail e senha primeiro.");
                var codigoNovo = Guid.NewGuid().ToString("N");
                codigos.Add(codigoNovo);
                saida = new JsonObject { ["codigo"] = codigoNovo };
                break;
            case "Sinal":
                Versao = (string?)e?["versao"];
                Instaladas = e?["instaladas"]?.DeepClone();
                saida = new JsonObject { ["locais"] = Locais.DeepClone() };
                break;
            case "GravarLocais":
                foreach (var l in e!["locais"]!.AsArray())
                {
                    var local = Local((string?)l!["posto"])!;
                    local["impressora"] = (string?)l["impressora"];
                    local["vias"] = (int?)l["vias"] ?? 1;
                }
                saida = new JsonObject { ["locais"] = Locais.DeepClone() };
                break;
            case "Pegar":
                var cupons = new JsonArray();
                foreach (var x in Cupons.Where(x => (string?)x["estado"] == "esperando").Take((int?)e?["quantos"] ?? 5).ToList())
                {
                    x["estado"] = "entregue";
                    var cupom = x.DeepClone().AsObject();
                    var local = Local((string?)x["posto"]);
                    cupom["impressoraWindows"] = local?["impressora"]?.DeepClone();
                    cupom["vias"] ??= local?["vias"]?.DeepClone();
                    cupons.Add(cupom);
                }
                saida = new JsonObject { ["cupons"] = cupons };
                break;
            case "Confirmar":
                var confirmado = Cupons.FirstOrDefault(x => (int?)x["id"] == (int?)e?["id"]) ?? throw new Exception("Cupom desconhecido.");
                confirmado["estado"] = (bool?)e!["ok"] == true ? "impresso" : "falhou";
                confirmado["motivo"] = (string?)e["motivo"];
                break;
            default: throw new Exception("Rota desconhecida.");
        }
        return new JsonObject { ["result"] = new JsonObject { ["data"] = new JsonObject { ["json"] = saida } } };
    }

    JsonObject? Local(string? posto) => Locais.FirstOrDefault(l => (string?)l!["posto"] == posto)?.AsObject();
}
