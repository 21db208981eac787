/*
 * Runs the main window. It reads optional command-line switches, subscribes to the AppModelo view
 * model's navigation, dialog and notice events, and turns them into page switches, an in-window
 * dialog and a timed toast. The pending dialog is held in _dialogo, which MostrarDialogo, both
 * dialog button handlers and the key handler share. When --captura is given, AoCarregar runs a
 * scripted tour once disks and recycle bin are loaded, saving PNG snapshots and a text log into
 * that folder and then closing. Closing is refused while the view model reports file operations in
 * progress.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using TalneRel.Controles;
using TalneRel.Core;
using TalneRel.Paginas;

namespace TalneRel
{
    public partial class MainWindow : Window
    {
        private readonly AppModelo _vm;
        /// <summary>
        /// Folder given after --captura. A non-null value switches on capture mode, which keeps
        /// Respira on, sets Hover.Desligado and lets AoCarregar run a script.
        /// </summary>
        private readonly string _pastaCaptura;
        /// <summary>
        /// Drive given after --disco. When set, the scripts leave only the disk whose Letra matches
        /// it selected.
        /// </summary>
        private readonly string _discoCaptura;
        /// <summary>
        /// Path given after --teste-lixeira. It matters only together with --captura, where it
        /// picks the recycle-bin script and names the item to delete and restore.
        /// </summary>
        private readonly string _testeLixeira;
        /// <summary>
        /// The dialog on screen. Either button clears it, so its primary action runs at most once.
        /// </summary>
        private Dialogo _dialogo;
        /// <summary>
        /// Every notice increments this. Each MostrarAviso call keeps its own number and hides the
        /// toast only if no later notice has arrived.
        /// </summary>
        private int _avisoAtual;

        public MainWindow()
        {
            InitializeComponent();

            var args = Environment.GetCommandLineArgs();
            // FindIndex gives -1 when the switch is absent, and the i + 1 check requires a value
            // after it, so a trailing "--captura" is ignored. Example: args {exe, --captura,
            // C:\out} gives i = 1 and the value args[2].
            var i = Array.FindIndex(args, a => a.Equals("--captura", StringComparison.OrdinalIgnoreCase));
            if (i >= 0 && i + 1 < args.Length)
                _pastaCaptura = args[i + 1];
            // Trailing backslashes are trimmed, so D:\ and D: give the same value for the
            // case-insensitive comparison with each disk's Letra.
            var j = Array.FindIndex(args, a => a.Equals("--disco", StringComparison.OrdinalIgnoreCase));
            if (j >= 0 && j + 1 < args.Length)
                _discoCaptura = args[j + 1].TrimEnd('\\');
            var k = Array.FindIndex(args, a => a.Equals("--teste-lixeira", StringComparison.OrdinalIgnoreCase));
            if (k >= 0 && k + 1 < args.Length)
                _testeLixeira = args[k + 1];
            Hover.Desligado = _pastaCaptura != null;

            _vm = new AppModelo();
            DataContext = _vm;
            _vm.Navegou += MostrarPagina;
            _vm.PedirDialogo += MostrarDialogo;
            _vm.Avisou += MostrarAviso;
            // The window handle exists only once the Win32 source is created, which is why this
            // waits for SourceInitialized rather than running in the constructor.
            SourceInitialized += (s, e) =>
                Lixeira.Dono = new WindowInteropHelper(this).Handle;
            PreviewKeyDown += AoApertarTecla;
            Title = "TalneRel";
            Loaded += AoCarregar;
            Closing += AoFechar;
            StateChanged += AoMudarEstado;
            // Focus changes, like state changes in AoMudarEstado, re-evaluate AtualizarEmUso.
            Activated += (s, e) => AtualizarEmUso();
            Deactivated += (s, e) => AtualizarEmUso();
        }

        private async void AoCarregar(object sender, RoutedEventArgs e)
        {
            AjustarATela();
            // A UI aparece antes de qualquer varredura.
            await _vm.CarregarDiscos();
            await _vm.CarregarLixeira();
            // Both --captura and --teste-lixeira choose the recycle-bin script, and --captura
            // alone chooses the screenshot script. Without --captura nothing more runs.
            if (_pastaCaptura != null && _testeLixeira != null)
                await RoteiroLixeira();
            else if (_pastaCaptura != null)
                await RoteiroDeCaptura();
        }

        /// <summary>
        /// Shrinks the window to the work area minus 20 px per axis, then centres it. Example: on a
        /// 1366-wide work area a 1400-wide window gets Width = max(MinWidth, 1346), and Left =
        /// area.Left + (1366 − Width) / 2.
        /// </summary>
        private void AjustarATela()
        {
            var area = SystemParameters.WorkArea;
            if (Width > area.Width - 20)
                Width = Math.Max(MinWidth, area.Width - 20);
            // Height stays at least MinHeight unless the work area is shorter than MinHeight, in
            // which case it takes the full work-area height.
            if (Height > area.Height - 20)
                Height = Math.Max(Math.Min(MinHeight, area.Height), area.Height - 20);
            Left = area.Left + (area.Width - Width) / 2;
            Top = area.Top + (area.Height - Height) / 2;
        }

        private void AtualizarEmUso()
        {
            // True in capture mode whatever the focus. Otherwise it is true only while the window
            // is active and not minimized.
            Respira.Ligado = _pastaCaptura != null ||
                (IsActive && WindowState != WindowState.Minimized);
        }

        // ---- Navegação entre páginas ----

        private void MostrarPagina()
        {
            var pagina = _vm.Pagina;
            // Any page value not listed here falls back to PgDiscos.
            UserControl destino =
                pagina == Pagina.Explorar ? PgExplorar :
                pagina == Pagina.Maiores ? PgMaiores :
                pagina == Pagina.Antigos ? PgAntigos :
                pagina == Pagina.Lixeira ? PgLixeira :
                (UserControl)PgDiscos;

            foreach (UIElement filho in Paginas.Children)
                filho.Visibility = filho == destino ? Visibility.Visible : Visibility.Collapsed;

            // The background art is fully opaque only on the Discos page and fades to 0.35
            // elsewhere.
            Arte.BeginAnimation(OpacityProperty,
                new DoubleAnimation(pagina == Pagina.Discos ? 1 : 0.35, TimeSpan.FromMilliseconds(400)));

            // Entrada da página: sobe levemente e revela.
            destino.RenderTransform = new TranslateTransform(0, 16);
            // A new TranslateTransform is assigned on every visit, so the slide always starts 16
            // px low, wherever an earlier animation left it.
            var sobe = new CubicEase { EasingMode = EasingMode.EaseOut };
            ((TranslateTransform)destino.RenderTransform).BeginAnimation(
                TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(340)) { EasingFunction = sobe });
            // The explicit start value of 0 makes the page fade in on every visit, even if its
            // opacity was left at 1.
            destino.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280)));
        }

        private void ItemMenu_Click(object sender, RoutedEventArgs e)
        {
            MenuLateral.Fechar();
            // The side menu closes before navigating. The clicked element's DataContext must be an
            // ItemMenu, or the cast throws.
            _vm.Navegar((ItemMenu)((FrameworkElement)sender).DataContext);
        }

        private void Status_Click(object sender, RoutedEventArgs e)
        {
            _vm.Pagina = Pagina.Discos;
        }

        private void Sair_Click(object sender, RoutedEventArgs e)
        {
            _vm.Sair();
        }

        // ---- Diálogos ----

        private void MostrarDialogo(Dialogo d)
        {
            // Stored so that DialogoPrimario_Click can later run this dialog's action.
            _dialogo = d;
            DialogoTitulo.Text = d.Titulo;
            DialogoTexto.Text = d.Texto;
            // The warning strip shows only when Alerta is non-empty.
            DialogoAlerta.Visibility = string.IsNullOrEmpty(d.Alerta)
                ? Visibility.Collapsed : Visibility.Visible;
            DialogoAlertaTexto.Text = d.Alerta;
            DialogoPrimario.Content = d.Primario;
            DialogoPrimario.Style = (Style)FindResource(d.Perigo ? "BotaoPerigo" : "BotaoPrimario");
            DialogoSecundario.Content = d.Secundario;
            // A null Secundario hides the second button, leaving a single-choice dialog.
            DialogoSecundario.Visibility = d.Secundario == null ? Visibility.Collapsed : Visibility.Visible;
            DialogoIcone.Visibility = d.Perigo ? Visibility.Visible : Visibility.Collapsed;

            // Opacity is reset to 0 before showing, so each dialog fades in from transparent.
            // Focus then goes to the secondary button when there is one, otherwise to the primary.
            Dialogo.Opacity = 0;
            Dialogo.Visibility = Visibility.Visible;
            Dialogo.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(200)));
            (d.Secundario != null ? DialogoSecundario : DialogoPrimario).Focus();
        }

        private void DialogoPrimario_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is hidden and _dialogo cleared before the action is invoked. If the
            // action opens another dialog through PedirDialogo, that new one stays visible and
            // keeps its own _dialogo.
            Dialogo.Visibility = Visibility.Collapsed;
            var d = _dialogo;
            _dialogo = null;
            d?.AcaoPrimaria?.Invoke();
        }

        private void DialogoSecundario_Click(object sender, RoutedEventArgs e)
        {
            // Dismissing runs no action. Escape and the scripts call this with null arguments, so
            // it must not use sender or e.
            Dialogo.Visibility = Visibility.Collapsed;
            _dialogo = null;
        }

        private void AoApertarTecla(object sender, KeyEventArgs e)
        {
            // While a dialog is open, Escape is handled here as a dismiss and the shortcuts below
            // are skipped, so Delete cannot start a second request behind the dialog.
            if (Dialogo.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.Escape)
                {
                    DialogoSecundario_Click(null, null);
                    e.Handled = true;
                }
                return;
            }
            // Teclas de atalho.
            if (e.Key == Key.Delete && _vm.Pagina == Pagina.Explorar && _vm.Selecionado != null)
            {
                // Delete passes the selected item to PedirLixeira, only on the Explorar page and
                // only with a selection.
                _vm.PedirLixeira(_vm.Selecionado);
                e.Handled = true;
            }
        }

        private async void MostrarAviso(string titulo, string texto, bool restaurou)
        {
            AvisoGlifo.Text = restaurou ? "\uE7A7" : "\uE74D";
            // Example: a notice at t = 0 gets este = 1 and another at t = 2 s raises _avisoAtual
            // to 2. The first wakes at 4.5 s, sees 1 ≠ 2 and leaves the toast to the second.
            var este = ++_avisoAtual;
            AvisoTitulo.Text = titulo;
            AvisoTexto.Text = texto;

            var sobe = new TranslateTransform(0, 18);
            Aviso.RenderTransform = sobe;
            Aviso.Opacity = 0;
            Aviso.Visibility = Visibility.Visible;
            sobe.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(0, TimeSpan.FromMilliseconds(320))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            Aviso.BeginAnimation(OpacityProperty,
                new DoubleAnimation(1, TimeSpan.FromMilliseconds(220)));

            // The toast stays 4.5 s and then fades over 300 ms. The 320 ms wait lets the fade
            // finish before collapsing.
            await Task.Delay(4500);
            if (este != _avisoAtual)
                return; // chegou outro antes
            Aviso.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, TimeSpan.FromMilliseconds(300)));
            await Task.Delay(320);
            // Checked again because a new notice may arrive during the fade, and collapsing then
            // would hide it.
            if (este == _avisoAtual)
                Aviso.Visibility = Visibility.Collapsed;
        }

        // ---- Janela ----

        private void Minimizar_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void Maximizar_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void Fechar_Click(object sender, RoutedEventArgs e) => Close();

        private void AoMudarEstado(object sender, EventArgs e)
        {
            AtualizarEmUso();
            var maximizada = WindowState == WindowState.Maximized;
            // Maximizada, a borda de luz passa do corte do monitor.
            Moldura.Margin = maximizada ? new Thickness(7) : new Thickness(0);
            BotaoMaximizar.Content = maximizada ? "\uE923" : "\uE922";
            BotaoMaximizar.ToolTip = maximizada ? "Restaurar tamanho" : "Maximizar";
        }

        private void AoFechar(object sender, CancelEventArgs e)
        {
            // Fechar no meio de uma operação nos arquivos deixaria tudo pela metade.
            if (_vm.MexendoNosArquivos)
            {
                // Cancelling keeps the window open until the view model stops touching files.
                e.Cancel = true;
                return;
            }
            // Otherwise any running analysis is cancelled before the window closes.
            _vm.CancelarAnalise();
        }

        // ---- Captura (só para conferir visualmente): roteiro automático ----

        private async Task RoteiroDeCaptura()
        {
            // Mouse input stays blocked for the whole script, so stray clicks or hovers cannot
            // change what is captured.
            Raiz.IsHitTestVisible = false;
            Directory.CreateDirectory(_pastaCaptura);
            // With --disco only the matching disk stays selected. Without it, the current
            // selection is analysed.
            if (_discoCaptura != null)
                foreach (var d in _vm.Discos)
                    d.Selecionado = d.Letra.Equals(_discoCaptura, StringComparison.OrdinalIgnoreCase);
            await Task.Delay(1200);
            Capturar("01-discos");

            // Analisar is started but not awaited yet, so 02 captures the screen mid-analysis. The
            // later await waits for it to finish.
            var analise = _vm.Analisar();
            await Task.Delay(1500);
            Capturar("02-analisando");
            await analise;
            await Task.Delay(900);
            Capturar("03-discos-analisados");

            _vm.Pagina = Pagina.Explorar;
            await Task.Delay(900);
            Capturar("04-mapa");
            // A primeira subpasta, para mostrar o zoom
            var entrar = _vm.PastaAtual?.Filhos.OfType<NoPasta>().FirstOrDefault();
            // Step 05 is skipped when there is no current folder or no subfolder. Subir returns to
            // the parent so the list capture shows the same level.
            if (entrar != null)
            {
                _vm.AbrirPasta(entrar);
                await Task.Delay(700);
                Capturar("05-mapa-pasta");
                _vm.Subir();
            }
            // List mode is captured, then map mode is restored for later visits.
            _vm.ModoMapa = false;
            await Task.Delay(700);
            Capturar("06-lista");
            _vm.ModoMapa = true;

            _vm.Pagina = Pagina.Maiores;
            // Polls every 200 ms until the Maiores ranking is no longer being calculated. Antigos
            // below works the same way.
            while (_vm.CalculandoMaiores)
                await Task.Delay(200);
            await Task.Delay(700);
            Capturar("07-maiores");

            _vm.Pagina = Pagina.Antigos;
            while (_vm.CalculandoAntigos)
                await Task.Delay(200);
            await Task.Delay(700);
            Capturar("08-antigos");

            // resumo.txt gets one line per analysed disk with bytes read against used space, then
            // the old-file totals and at most the first 40 old items, tab-separated.
            File.WriteAllLines(Path.Combine(_pastaCaptura, "resumo.txt"), _vm.Discos
                .Where(x => x.Analisado)
                .Select(x => $"{x.Letra}  {x.Resultado}  lidos={Formato.Bytes(x.Raiz.Tamanho)}  usado={Formato.Bytes(x.Info.Usado)}")
                .Concat(new[] { $"antigos: {_vm.TotalAntigos} | {_vm.ResumoAntigos}" })
                .Concat(_vm.ItensAntigos.Take(40).Select(l => $"  {l.Tamanho}\t{l.Etiqueta}\t{l.Quando}\t{l.Caminho}")));
            Close();
        }

        // Só apaga o que foi pedido em --teste-lixeira, depois restaura — o disco
        // volta ao estado de antes.
        private async Task RoteiroLixeira()
        {
            Raiz.IsHitTestVisible = false;
            Directory.CreateDirectory(_pastaCaptura);
            var log = new System.Collections.Generic.List<string>();
            // Without --disco, the drive analysed is the one that holds the --teste-lixeira path.
            var letra = _discoCaptura ?? Path.GetPathRoot(Path.GetFullPath(_testeLixeira)).TrimEnd('\\');
            // Only the disk with that letter is selected. Example: C:\Temp\teste gives root C:\
            // and letter C:.
            foreach (var d in _vm.Discos)
                d.Selecionado = d.Letra.Equals(letra, StringComparison.OrdinalIgnoreCase);
            // Here the analysis is awaited in full, because the target is then searched for in the
            // finished tree.
            await _vm.Analisar();

            var disco = _vm.Discos.First(x => x.Analisado);
            // A null result skips the delete, restore and empty steps. The protected-item check
            // below still runs.
            var alvo = Analise.Achar(disco.Raiz, _testeLixeira);
            log.Add($"achou: {alvo != null}  tamanho={alvo?.Tamanho ?? 0L}  disco antes={disco.Raiz.Tamanho}  livre antes={disco.Info.Livre}");

            if (alvo != null)
            {
                // The parent is kept so the final log can check whether alvo is still among
                // pai.Filhos.
                var pai = alvo.Pai;

                // l1–l2: o item escolhido e a pergunta que o aplicativo faz antes de tocar no disco
                _vm.MostrarNoMapa(alvo);
                await Task.Delay(900);
                Capturar("l1-escolhido");
                _vm.PedirLixeira(alvo);
                await Task.Delay(500);
                Capturar("l2-pergunta");
                // Confirms the request as a user would. The dialog must already be shown,
                // otherwise _dialogo is null and nothing runs.
                DialogoPrimario_Click(null, null);

                // l3: assim que sai
                await Task.Delay(300);
                // Waits until the view model is no longer busy before capturing the result.
                while (_vm.Ocupado)
                    await Task.Delay(100);
                await Task.Delay(700);
                Capturar("l3-depois");

                // l5: a aba Lixeira, logo depois de mandar para lá
                _vm.Pagina = Pagina.Lixeira;
                while (_vm.CarregandoLixeira)
                    await Task.Delay(100);
                await Task.Delay(800);
                Capturar("l5-aba-lixeira");
                // The bin entry is matched by its original path, ignoring case.
                var na = _vm.ItensLixeira.FirstOrDefault(x => x.Item.Origem.Equals(_testeLixeira, StringComparison.OrdinalIgnoreCase));
                log.Add($"na aba Lixeira: {na != null}" + (na == null ? "" : $"  tamanho={na.Item.Tamanho}  apagado={na.Item.Apagado}"));

                if (na != null)
                {
                    _vm.Restaurar(na);
                    // aguarda terminar de restaurar e de recarregar a lixeira.
                    await Task.Delay(300);
                    // Restoring also reloads the bin, so both flags must clear before capturing.
                    while (_vm.Ocupado || _vm.CarregandoLixeira)
                        await Task.Delay(100);
                    await Task.Delay(700);
                    Capturar("l6-restaurado");
                    // Searches the same disco.Raiz again to log whether the restored path is back
                    // in the tree.
                    var deVolta = Analise.Achar(disco.Raiz, _testeLixeira);
                    log.Add($"restaurado: existe={Directory.Exists(_testeLixeira)}  arquivos={(Directory.Exists(_testeLixeira) ? Directory.GetFiles(_testeLixeira).Length : 0)}  de volta na árvore={deVolta != null}  tamanho na árvore={deVolta?.Tamanho ?? 0L}  ainda na aba={_vm.ItensLixeira.Any(x => x.Item.Origem.Equals(_testeLixeira, StringComparison.OrdinalIgnoreCase))}");
                }

                // l7: esvaziar pede confirmação; cancelado, não toca em nada.
                _vm.PedirEsvaziar();
                await Task.Delay(500);
                Capturar("l7-pergunta-esvaziar");
                // The secondary button cancels, so the bin is not emptied.
                DialogoSecundario_Click(null, null);
                log.Add("esvaziar: só a pergunta, cancelada");

                // o arquivo tem de continuar exatamente como estava
                log.Add($"existe depois: {File.Exists(_testeLixeira) || Directory.Exists(_testeLixeira)}  ainda na árvore: {pai.Filhos.Contains(alvo)}  disco depois={disco.Raiz.Tamanho}  livre depois={disco.Info.Livre}  pasta aberta={_vm.PastaAtual?.Caminho ?? "-"}");
            }

            // l4: um protegido — o aplicativo recusa e o item continua lá.
            var protegido = disco.Raiz.Filhos.FirstOrDefault(f => Protecao.Motivo(f) != null);
            // Takes the first top-level item of the drive for which Protecao.Motivo gives a
            // reason. The request is dismissed, and the log records whether the item still exists.
            if (protegido != null)
            {
                _vm.PedirLixeira(protegido);
                await Task.Delay(500);
                Capturar("l4-protegido");
                DialogoSecundario_Click(null, null);
                log.Add($"protegido: {protegido.Nome}  ainda existe={Directory.Exists(protegido.Caminho) || File.Exists(protegido.Caminho)}");
            }

            // The log is written before Close, which ends the run.
            File.WriteAllLines(Path.Combine(_pastaCaptura, "lixeira.txt"), log);
            Close();
        }

        private void Capturar(string nome)
        {
            var el = (FrameworkElement)Content;
            // Renders at 1.25 scale with 120 DPI (96 × 1.25), so a 1200×800 window becomes a
            // 1500×1000 PNG that keeps the same apparent size.
            var bmp = new RenderTargetBitmap((int)(el.ActualWidth * 1.25), (int)(el.ActualHeight * 1.25), 120, 120, PixelFormats.Pbgra32);
            bmp.Render(el);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = File.Create(Path.Combine(_pastaCaptura, nome + ".png")))
                enc.Save(fs);
        }
    }
}
