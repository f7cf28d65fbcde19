using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace SydaTia;

// Impressora que sai direto na rede: abre TCP na porta 9100 e empurra os bytes,
// que é o jeito das impressoras térmicas de rede.
public static class ImpressoraRede
{
    /// <summary>
    /// Each call opens its own connection, so every copy uses a separate socket. The single
    /// 8-second token covers connect, write and flush together; a timeout surfaces as
    /// OperationCanceledException.
    /// </summary>
    public static async Task Imprimir(string ip, int porta, byte[] dados)
    {
        using var tcp = new TcpClient();
        using var esperar = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        await tcp.ConnectAsync(ip, porta <= 0 ? 9100 : porta, esperar.Token);
        using var fluxo = tcp.GetStream();
        await fluxo.WriteAsync(dados, esperar.Token);
        await fluxo.FlushAsync(esperar.Token);
    }
}

// Cupom de teste: sai uma folha para a gente confirmar que a impressora
// responde, sem precisar de comanda.
public static class CupomTeste
{
    public static byte[] Montar(string local, string impressora)
    {
        var b = new List<byte>();
        void Bytes(params int[] ps) { foreach (var p in ps) b.Add((byte)p); }
        Bytes(0x1B, 0x40, 0x1B, 0x61, 1); // inicia a impressora e centraliza
        Bytes(0x1D, 0x21, 0x11);
        b.AddRange(Encoding.ASCII.GetBytes("TelroTia\n"));
        Bytes(0x1D, 0x21, 0x00);
        // Accents are stripped first because Encoding.ASCII turns any non-ASCII character into
        // '?'.
        b.AddRange(Encoding.ASCII.GetBytes(SemAcentos(
            $"Teste de Impressao\nLocal: {local}\n{impressora}\n{DateTime.Now:dd/MM/yyyy HH:mm}\n\n\n\n")));
        Bytes(0x1D, 0x56, 0x42, 0x00); // corte
        return b.ToArray();
    }

    // tira os acentos, porque o cupom vai em ASCII
    internal static string SemAcentos(string s)
    {
        // FormD splits a letter such as "ã" into "a" plus a combining mark, and dropping the marks
        // leaves the base letter.
        return new string(s.Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());
    }
}
