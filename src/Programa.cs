/*
 * Lets only one copy run: a named mutex turns away a second launch, then visual styles are set,
 * the start is logged and the window opens with the saved settings.
 */
namespace SydaTia;

internal static class Programa
{
    [STAThread]
    private static void Main(string[] args)
    {
        // The mutex is held until Main returns, so the check lasts while the window runs.
        using var unico = new Mutex(true, "TelroTia-unico", out bool primeiro);
        if (!primeiro)
        {
            MessageBox.Show("O TelroTia já está aberto (veja o ícone perto do relógio).", "TelroTia");
            return;
        }

        ApplicationConfiguration.Initialize();
        Registro.Anotar("TelroTia " + Versao.Atual + " aberto");
        Application.Run(new Janela(Config.Ler(), args.Contains("--bandeja")));
    }
}

// No net48 ninguém gera esta classe: estilos visuais ligados, texto do jeito novo.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
