/*
 * Builds the window for signing this machine in to a store, showing the agent's status, and
 * choosing each store location's printer and number of copies, with a live log at the bottom. The
 * constructor creates the Agente from the Config and subscribes to its Mudou event and to
 * Registro.Novo. Both handlers go through NaTela, so work raised on other threads reaches the
 * controls on the UI thread. Entrar pairs with the store and restarts the agent, Atualizar redraws
 * the location rows from the agent's list, and Gravar sends those rows back. Closing the window
 * only hides it, unless Sair ran first.
 */
using System.Drawing;

namespace SydaTia;

// A janela do gestor: entrar com a loja, ver o agente, escolher a impressora de
// cada local, ler o registro. Fechar só esconde: fica o ícone perto do relógio.
public sealed class Janela : Form
{
    readonly Config cfg;
    readonly Agente agente;
    readonly NotifyIcon icone;
    readonly TextBox loja = new() { Width = 300 }, email = new() { Width = 300 },
        senha = new() { Width = 300, UseSystemPasswordChar = true };
    readonly Label situacao = new() { AutoSize = true };
    readonly TableLayoutPanel locais = new() { ColumnCount = 4, AutoSize = true };
    readonly TextBox registro = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
    /// <summary>
    /// Holds one entry per row drawn by Atualizar, in the same order as mostrados. Gravar reads the
    /// current choices from it, so it is cleared together with the controls.
    /// </summary>
    readonly List<(Local local, ComboBox impressora, NumericUpDown vias)> linhas = new();
    /// <summary>
    /// Holds the list last drawn. Atualizar compares it element by element with agente.Locais to
    /// decide whether the rows must be rebuilt.
    /// </summary>
    List<Local> mostrados = new();
    bool bandeja, saindo;

    public Janela(Config cfg, bool bandeja)
    {
        this.cfg = cfg;
        this.bandeja = bandeja;
        agente = new Agente(cfg);
        Text = "TelroTia " + Versao.Atual;
        Size = new Size(640, 560);
        loja.Text = cfg.Loja;

        var acesso = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
        acesso.Controls.AddRange(new Control[] { Rotulo("Loja"), loja, Rotulo("E-mail"), email, Rotulo("Senha"), senha, new Label(), Botao("Entrar", Entrar) });
        var topo = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        topo.Controls.AddRange(new Control[] { acesso, situacao, locais, Botao("Gravar", Gravar) });
        Controls.AddRange(new Control[] { registro, topo });

        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir", null, (_, _) => Abrir());
        menu.Items.Add("Sair", null, (_, _) => Sair());
        icone = new NotifyIcon { Icon = SystemIcons.Application, Text = "TelroTia", ContextMenuStrip = menu, Visible = true };
        icone.DoubleClick += (_, _) => Abrir();

        _ = Handle; // os avisos chegam de outras threads: a janela já precisa existir
        agente.Mudou += () => NaTela(Atualizar);
        Registro.Novo += linha => NaTela(() => registro.AppendText(linha + Environment.NewLine));
        agente.Iniciar();
    }

    static Label Rotulo(string texto) => new() { Text = texto, AutoSize = true, Anchor = AnchorStyles.Left };

    static Button Botao(string texto, Action acao)
    {
        var b = new Button { Text = texto, AutoSize = true };
        b.Click += (_, _) => acao();
        return b;
    }

    /// <summary>
    /// BeginInvoke queues the action without waiting, so the agent's thread is not blocked. Before
    /// the handle exists, or after disposal, the action is dropped silently.
    /// </summary>
    void NaTela(Action a) { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); }

    async void Entrar()
    {
        try
        {
            // A blank or whitespace entry gives an empty address (the tests check "  " → ""), so
            // nothing is saved and no request is made.
            var endereco = Config.EnderecoDaLoja(loja.Text);
            if (string.IsNullOrEmpty(endereco)) { MessageBox.Show("Digite o endereço da loja.", "TelroTia"); return; }
            // Pairing runs before any cfg field changes. A wrong password or network error jumps
            // to the catch with the previous pairing still saved.
            var codigo = await new Servidor(endereco!).Parear(email.Text.Trim(), senha.Text, cfg.Maquina);
            cfg.Loja = loja.Text.Trim();
            cfg.Url = endereco!;
            cfg.Codigo = codigo;
            cfg.Gravar();
            Registro.Anotar("Pareado com a loja " + endereco);
            agente.Iniciar();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "TelroTia"); }
    }

    // refaz as linhas dos locais só quando a loja mudou algo, para não perder uma escolha em curso
    void Atualizar()
    {
        // The status text is refreshed on every call, even when the early return below skips the
        // rows.
        situacao.Text = agente.Situacao;
        if (agente.Locais.SequenceEqual(mostrados)) return;
        mostrados = agente.Locais;
        var instaladas = ImpressoraWindows.Instaladas().ToArray();
        locais.Controls.Clear();
        linhas.Clear();
        foreach (var l in mostrados)
        {
            var impressora = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
            impressora.Items.AddRange(instaladas);
            // A stored printer name that is not among the installed ones leaves the list with no
            // selection. Testar then receives null and Gravar sends a null printer.
            impressora.SelectedItem = l.Impressora;
            // Out-of-range counts are clamped to 1..5, e.g. a stored 0 shows as 1 and 8 as 5.
            // Gravar then sends the clamped value.
            var vias = new NumericUpDown { Minimum = 1, Maximum = 5, Value = Math.Clamp(l.Vias, 1, 5), Width = 50 };
            locais.Controls.AddRange(new Control[]
                { Rotulo(l.Nome + "\n" + l.Ajuda), impressora, vias, Botao("Testar", () => Testar(l, impressora.SelectedItem as string)) });
            linhas.Add((l, impressora, vias));
        }
    }

    void Testar(Local l, string? impressora)
    {
        try
        {
            // The throw lands in the catch below, so a row without a printer only writes a log
            // line.
            if (impressora == null) throw new InvalidOperationException("O local " + l.Nome + " está sem impressora.");
            ImpressoraWindows.Imprimir(impressora, CupomTeste.Montar(l.Nome, impressora), "TelroTia teste " + l.Nome);
            Registro.Anotar($"{l.Nome}: teste impresso em {impressora}");
        }
        catch (Exception ex) { Registro.Anotar($"{l.Nome}: o teste não saiu — {ex.Message}"); }
    }

    async void Gravar()
    {
        try
        {
            // Builds one object per drawn row. A row with no selection carries a null printer.
            await agente.GravarLocais(linhas.Select(x => new
                { posto = x.local.Posto, impressora = x.impressora.SelectedItem as string, vias = (int)x.vias.Value }).ToList());
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "TelroTia"); }
    }

    void Abrir() { Show(); WindowState = FormWindowState.Normal; Activate(); }

    /// <summary>
    /// saindo must be set before Application.Exit, otherwise OnFormClosing would cancel the close
    /// and only hide the window.
    /// </summary>
    void Sair() { saindo = true; agente.Parar(); icone.Visible = false; Application.Exit(); }

    // com --bandeja a janela começa escondida, só com o ícone
    protected override void SetVisibleCore(bool value)
    {
        // With bandeja true, the first Show passes false and the window stays hidden. bandeja is
        // then cleared, so a later Abrir really shows it.
        base.SetVisibleCore(value && !bandeja);
        if (value) bandeja = false;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a close by the user is turned into Hide. Other reasons, such as Windows shutting
        // down, close the form normally.
        if (!saindo && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
        base.OnFormClosing(e);
    }
}
