using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using TalneRel.Core;

namespace TalneRel
{
    /// <summary>
    /// O cérebro do TalneRel: tudo que a tela mostra sai daqui.
    /// Aqui moram os botões, os menus, os avisos e os caixas de diálogo. O que
    /// aparece em cada lugar é decidido pelo XAML (uma planta em XML, como o
    /// Android faz); aqui ficam só as palavras e as decisões.
    ///
    /// Quem clicar passa por aqui.
    /// </summary>
    public sealed class AppModelo : Notificavel
    {
        // Uma lista de 3 milhões de arquivos não cabe na tela. Mostramos o que
        // importa e dizemos, com todas as letras, que há mais.
        const int LinhasMaximas = 400;

        Pagina _pagina;
        bool _ocupado;
        CancellationTokenSource _cancelarAnalise;

        // ---- discos ----

        public ObservableCollection<DiscoModelo> Discos { get; } = new ObservableCollection<DiscoModelo>();

        string _status = "PRONTO";

        bool _modoMapa = true;

        public ObservableCollection<DiscoModelo> Analisados { get; } = new ObservableCollection<DiscoModelo>();

        // Dados prontos do mapa e da lista de arquivos
        public List<LinhaItem> ItensPasta { get; private set; } = new List<LinhaItem>();
        public List<PassoTrilha> Trilha { get; private set; } = new List<PassoTrilha>();
        public List<LegendaTipo> Legenda { get; private set; } = new List<LegendaTipo>();
        Task _tarefaMaiores = Task.FromResult(0);

        public List<LinhaItem> ItensMaiores { get; private set; } = new List<LinhaItem>();
        Task _tarefaAntigos = Task.FromResult(0);

        string _totalAntigos = "";

        string _resumoAntigos = "";

        List<ItemAntigo> _antigos = new List<ItemAntigo>();

        // em quais discos procurar: Todos, ou um só
        public GrupoChips FiltroDisco { get; private set; } = new GrupoChips();
        public List<LinhaItem> ItensAntigos { get; private set; } = new List<LinhaItem>();
        List<ItemLixeira> _lixeira = new List<ItemLixeira>();

        string _totalLixeira = "";

        string _resumoLixeira = "";

        public GrupoChips DiscosLixeira { get; private set; } = new GrupoChips();
        public List<LinhaLixeira> ItensLixeira { get; private set; } = new List<LinhaLixeira>();

        /// <summary>
        /// Modo de captura de tela (--captura na linha de comando): a conta não é
        /// carregada e o login não é pedido.
        /// </summary>
        public bool Simulacao { get; } = Environment.GetCommandLineArgs().Any(
            a => a.Equals("--captura", StringComparison.OrdinalIgnoreCase));

        public AppModelo()
        {
            IniciarConta();

            Menus = new List<GrupoMenu>
            {
                new GrupoMenu { Nome = "Principal", Itens = new List<ItemMenu>
                {
                    new ItemMenu { Titulo = "Discos", Glifo = "\uEDA2",
                        Destino = Pagina.Discos, Descricao = "Escolha os discos e analise", Ativo = true },
                }},
                new GrupoMenu { Nome = "Analisar", Itens = new List<ItemMenu>
                {
                    new ItemMenu { Titulo = "Explorar", Glifo = "\uE80A",
                        Destino = Pagina.Explorar, Descricao = "Mapa e lista de tudo o que ocupa espaço" },
                    new ItemMenu { Titulo = "Maiores arquivos", Glifo = "\uE8CB",
                        Destino = Pagina.Maiores, Descricao = "Os arquivos que mais ocupam espaço" },
                    new ItemMenu { Titulo = "Antigos", Glifo = "\uE81C",
                        Destino = Pagina.Antigos, Descricao = "O que está parado no PC há mais de um ano",
                        CorSelo = Cores.Alerta },
                }},
                new GrupoMenu { Nome = "Limpar", Itens = new List<ItemMenu>
                {
                    new ItemMenu { Titulo = "Lixeira", Glifo = "\uE74D",
                        Destino = Pagina.Lixeira, Descricao = "O que está na Lixeira: restaure ou esvazie" },
                    new ItemMenu { Titulo = "Guia de Limpeza", Glifo = "\uE8A5",
                        Acao = AbrirGuia,
                        Descricao = "Guia em PDF: limpe a poeira do PC ou notebook em casa" },
                }},
            };

            Idades = new GrupoChips()
                .Com("Mais de 1 ano", 1).Com("2 anos", 2).Com("3 anos", 3).Com("5 anos", 5);
            TamanhosMinimos = new GrupoChips()
                .Com("Qualquer tamanho", 0L).Com("Acima de 10 MB", 10L << 20)
                .Com("Acima de 100 MB", 100L << 20).Com("Acima de 1 GB", 1L << 30);
            Idades.Mudou += () => RecalcularAntigos();
            TamanhosMinimos.Mudou += () => RecalcularAntigos();

            TiposMaiores = new GrupoChips().Com("Todos", null);
            foreach (var c in Categorias.Todas.Where(c => c != Categoria.Pasta))
                TiposMaiores.Com(Categorias.Nome(c), c);
            TiposMaiores.Mudou += () => RecalcularMaiores();

            OrdemLixeira = new GrupoChips()
                .Com("Maiores primeiro", "tamanho").Com("Apagados por último", "data");
            OrdemLixeira.Mudou += MostrarLixeira;
        }

        /// <summary>A página aberta mudou.</summary>
        public event Action Navegou;

        /// <summary>Um aviso curto para a tela: título, texto e tipo.</summary>
        public event Action<string, string, bool> Avisou;

        /// <summary>
        /// Pede à tela uma caixa de diálogo com o texto e os botões.
        /// </summary>
        public event Action<Dialogo> PedirDialogo;

        // ---------------------------------------------------------------- menus

        public List<GrupoMenu> Menus { get; private set; }

        /// <summary>Qual a tela que está aberta.</summary>
        public Pagina Pagina
        {
            get { return _pagina; }
            set
            {
                if (!Definir(ref _pagina, value)) return;
                foreach (var item in Menus.SelectMany(g => g.Itens))
                    item.Ativo = item.Acao == null && item.Destino == value;
                if (value == Pagina.Lixeira) CarregarLixeira();
                if (Navegou != null) Navegou();
            }
        }

        /// <summary>Um item do menu pode ser uma tela (Destino) ou uma ação (Acao, ex.: abrir o guia).</summary>
        public void Navegar(ItemMenu item)
        {
            if (item.Acao != null) { item.Acao(); return; }
            Pagina = item.Destino;
        }

        // ------------------------------------------------------- estado geral

        public bool Ocupado
        {
            get { return _ocupado; }
            private set
            {
                if (!Definir(ref _ocupado, value)) return;
                Avisar(nameof(Livre));
                Avisar(nameof(TextoBotaoAnalisar));
            }
        }

        public bool Livre => !_ocupado;

        public string Status
        {
            get { return _status; }
            private set => Definir(ref _status, value);
        }

        public bool TemAnalise => Discos.Any(d => d.Analisado);
        public bool SemAnalise => !TemAnalise;

        IEnumerable<NoPasta> Raizes => Discos.Where(d => d.Analisado && d.Raiz != null).Select(d => d.Raiz);

        // ---------------------------------------------------------- discos

        public async Task CarregarDiscos()
        {
            var lista = await Task.Run(() => Core.Discos.Listar());
            Discos.Clear();
            foreach (var info in lista.OrderByDescending(d => d.DoSistema).ThenBy(d => d.Letra))
                Discos.Add(new DiscoModelo(info));
            AvisarSelecao();
            Avisar(nameof(PercentualTotal));
            Avisar(nameof(TextoPercentualTotal));
            Avisar(nameof(ResumoTotal));

            // O tipo de cada disco (SSD, HDD, nuvem, VHD) demora mais para descobrir;
            // corre depois de aparecer, e a etiqueta do disco se atualiza sozinha.
            await Task.Run(() => Core.Discos.PreencherTipos(lista));
            foreach (var d in Discos) d.AtualizarTipo();
        }

        public double PercentualTotal
        {
            get
            {
                long total = Discos.Sum(d => d.Info.Total);
                return total > 0 ? 100.0 * Discos.Sum(d => d.Info.Usado) / total : 0;
            }
        }
        public string TextoPercentualTotal => Math.Round(PercentualTotal) + "%";
        public string ResumoTotal => Discos.Count == 0 ? "Procurando os discos…"
            : Core.Formato.Bytes(Discos.Sum(d => d.Info.Livre)) + " livres de "
              + Core.Formato.Bytes(Discos.Sum(d => d.Info.Total))
              + (Discos.Count == 1 ? "" : ", somando " + Discos.Count + " discos");

        public void AlternarDisco(DiscoModelo disco)
        {
            if (Ocupado) return;
            disco.Selecionado = !disco.Selecionado;
            AvisarSelecao();
        }

        void AvisarSelecao()
        {
            Avisar(nameof(TextoBotaoAnalisar));
            Avisar(nameof(TemSelecionado));
        }

        public bool TemSelecionado => Discos.Any(d => d.Selecionado);
        public string TextoBotaoAnalisar
        {
            get
            {
                if (Ocupado) return "ANALISANDO…";
                int n = Discos.Count(d => d.Selecionado);
                if (n == 1) return "ANALISAR " + Discos.First(d => d.Selecionado).Letra;
                return n == 0 ? "ESCOLHA UM DISCO" : "ANALISAR " + n + " DISCOS";
            }
        }

        // -------------------------------------------------- analisar um ou vários

        /// <summary>
        /// Varre os discos marcados, um por um, até acabar o último ou até
        /// <see cref="CancelarAnalise"/> ser chamado.
        /// </summary>
        public async Task Analisar()
        {
            if (Ocupado) return;
            var fila = Discos.Where(d => d.Selecionado).ToList();
            if (fila.Count == 0) return;

            Ocupado = true;
            _cancelarAnalise = new CancellationTokenSource();
            var cancelar = _cancelarAnalise.Token;
            foreach (var d in fila)
            {
                d.Analisado = false;
                d.Raiz = null;
                d.Resultado = null;
                d.Progresso = 0;
                d.TextoProgresso = "Na fila";
            }
            Avisar(nameof(TemAnalise));
            Avisar(nameof(SemAnalise));

            foreach (var d in fila)
            {
                if (cancelar.IsCancellationRequested) break;
                d.Analisando = true;
                Status = "ANALISANDO " + d.Letra;

                // A mechanical disk is read with 2 workers because parallel reads make its head
                // seek back and forth; other disks get up to 8, limited by the processor count.
                var varredor = new Varredor(cancelar, d.Info.Mecanico ? 2 : Math.Min(8, Environment.ProcessorCount));
                var relogio = System.Diagnostics.Stopwatch.StartNew();
                // The progress is sampled every 150 ms on the UI thread instead of reported from
                // each file, so the workers never wait for the screen.
                var tela = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
                tela.Tick += (s, e) => MostrarProgresso(d, varredor);
                tela.Start();

                var raiz = await Task.Run(() => varredor.Varrer(d.Info.Raiz));
                tela.Stop();
                relogio.Stop();
                d.Analisando = false;

                // A cancelled disk keeps no partial tree: it stays unanalysed and the remaining
                // disks in the queue are skipped.
                if (cancelar.IsCancellationRequested)
                {
                    d.TextoProgresso = "Cancelada";
                    break;
                }

                d.Raiz = raiz;
                d.Duracao = relogio.Elapsed;
                d.Progresso = 100;
                d.Analisado = true;
                // Worked example: 200 GB used on the disk and 190 GB read gives 10 GB the scan
                // could not reach; it is only mentioned above 1 GB (1L << 30).
                long semAcesso = d.Info.Usado - raiz.Tamanho;
                d.Resultado = Core.Formato.Numero(raiz.QtdArquivos) + " arquivos em "
                    + Core.Formato.Duracao(relogio.Elapsed)
                    + (semAcesso > (1L << 30) ? "  ·  " + Core.Formato.Bytes(semAcesso)
                    + " sem acesso (pontos de restauração e dados internos do Windows)" : "");
                d.TextoProgresso = Core.Formato.Bytes(raiz.Tamanho) + " lidos";
            }

            Ocupado = false;
            Status = "PRONTO";
            Avisar(nameof(TemAnalise));
            Avisar(nameof(SemAnalise));
            AtualizarAnalisados();
        }

        /// <summary>Pedido do botão Cancelar: a varredura para na hora em que lê o próximo arquivo.</summary>
        public void CancelarAnalise()
        {
            if (_cancelarAnalise != null) _cancelarAnalise.Cancel();
        }

        static void MostrarProgresso(DiscoModelo d, Varredor v)
        {
            // A barra para em 99: o 100 só vem quando o disco termina.
            double previsto = d.Info.Usado > 0 ? 100.0 * v.Bytes / d.Info.Usado : 0;
            d.Progresso = Math.Min(99, previsto);
            d.TextoProgresso = Core.Formato.Numero(v.Arquivos) + " arquivos  ·  " + Core.Formato.Bytes(v.Bytes);
            d.PastaAtual = v.Atual;
        }

        // ---------------------------------------------------------- explorar

        DiscoModelo _discoExplorado;

        /// <summary>Qual análise está no mapa quando há mais de uma.</summary>
        public DiscoModelo DiscoExplorado
        {
            get { return _discoExplorado; }
            set
            {
                if (!Definir(ref _discoExplorado, value)) return;
                foreach (var d in Analisados) d.Explorado = (d == value);
                PastaAtual = value == null ? null : value.Raiz;
                Legenda = value == null ? new List<LegendaTipo>() : MontarLegenda(value.Raiz);
                Avisar(nameof(Legenda));
            }
        }

        NoPasta _pastaAtual;

        /// <summary>
        /// A pasta mostrada no momento (null = nenhuma).
        /// </summary>
        public NoPasta PastaAtual
        {
            get { return _pastaAtual; }
            set
            {
                if (!Definir(ref _pastaAtual, value)) return;
                Selecionado = null;
                MontarTrilha();
                ItensPasta = value == null ? new List<LinhaItem>()
                    : value.Filhos.Take(LinhasMaximas).Select(f => new LinhaItem(f, value.Tamanho)).ToList();
                Avisar(nameof(ItensPasta));
                Avisar(nameof(PodeSubir));
                Avisar(nameof(ResumoPasta));
                Avisar(nameof(ItensEscondidos));
            }
        }

        public bool PodeSubir => _pastaAtual != null && _pastaAtual.Pai != null;

        public string ResumoPasta => _pastaAtual == null ? ""
            : Core.Formato.Bytes(_pastaAtual.Tamanho) + "  ·  "
              + Core.Formato.Numero(_pastaAtual.QtdArquivos) + " arquivos  ·  "
              + Core.Formato.Numero(_pastaAtual.QtdPastas) + " pastas";

        public string ItensEscondidos
        {
            get
            {
                // Count of children left out of the list; zero or negative means nothing is hidden
                // and the note stays null.
                int fora = _pastaAtual == null ? 0 : _pastaAtual.Filhos.Count - LinhasMaximas;
                return fora > 0 ? "+ " + Core.Formato.Numero(fora) + " itens menores (veja no mapa)" : null;
            }
        }

        /// <summary>O mapa de tamanhos + a lista? False = só a lista.</summary>
        public bool ModoMapa
        {
            get { return _modoMapa; }
            set { if (Definir(ref _modoMapa, value)) Avisar(nameof(ModoLista)); }
        }
        public bool ModoLista => !_modoMapa;

        Core.No _selecionado;

        /// <summary>O retângulo que está seguro no mouse (ou null).</summary>
        public Core.No Selecionado
        {
            get { return _selecionado; }
            set
            {
                if (!Definir(ref _selecionado, value)) return;
                Avisar(nameof(TemSelecionadoMapa));
                Avisar(nameof(SelecionadoLinha));
            }
        }

        public bool TemSelecionadoMapa => _selecionado != null;

        /// <summary>
        /// O que está seguro no mapa, no mesmo formato da planilha: é o mesmo
        /// molde dela com um cartão por cima, não um segundo jeito de escrever
        /// o nome e o tamanho.
        /// </summary>
        public LinhaItem SelecionadoLinha => _selecionado == null ? null
            : new LinhaItem(_selecionado, _pastaAtual == null ? 0 : _pastaAtual.Tamanho);

        public void AbrirPasta(NoPasta pasta)
        {
            if (pasta != null) PastaAtual = pasta;
        }

        public void Subir()
        {
            if (!PodeSubir) return;
            var saindo = _pastaAtual;
            PastaAtual = _pastaAtual.Pai;
            // The folder just left stays selected in its parent, so the map highlights where the
            // user came from.
            Selecionado = saindo;
        }

        /// <summary>Mostra no mapa onde está o que estava seguro na planilha ou nos maiores.</summary>
        public void MostrarNoMapa(Core.No no)
        {
            var disco = Analisados.FirstOrDefault(d => d.Raiz == no.Raiz);
            if (disco == null) return;
            DiscoExplorado = disco;
            // A node without a parent is a disk root, so the root itself is opened instead of its
            // parent.
            PastaAtual = no.Pai ?? (NoPasta)no;
            Selecionado = no;
            ModoMapa = true;
            Pagina = Pagina.Explorar;
        }

        void MontarTrilha()
        {
            var passos = new List<PassoTrilha>();
            for (var p = _pastaAtual; p != null; p = p.Pai)
                passos.Insert(0, new PassoTrilha
                {
                    Nome = p.Pai == null ? p.Nome.TrimEnd('\\') : p.Nome,
                    Pasta = p,
                });
            if (passos.Count > 0) passos[passos.Count - 1].Ultimo = true;
            Trilha = passos;
            Avisar(nameof(Trilha));
        }

        static List<LegendaTipo> MontarLegenda(NoPasta raiz)
        {
            // A zero-size root would give a division by zero in the percentages, so the legend
            // stays empty.
            if (raiz == null || raiz.Tamanho <= 0) return new List<LegendaTipo>();
            return Analise.PorTipo(raiz).Where(p => p.Value > 0)
                .OrderByDescending(p => p.Value)
                .Select(p => new LegendaTipo
                {
                    Tipo = p.Key,
                    Tamanho = Core.Formato.Bytes(p.Value),
                    Percentual = 100.0 * p.Value / raiz.Tamanho,
                }).ToList();
        }

        public static void AbrirNoExplorer(Core.No no)
        {
            try
            {
                // A folder is opened itself; a file is opened in its folder with the file selected
                // through /select. The path is quoted for spaces. Any failure to start Explorer is
                // ignored.
                System.Diagnostics.Process.Start("explorer.exe", no.EhPasta ? "\"" + no.Caminho + "\"" : "/select,\"" + no.Caminho + "\"");
            }
            catch { }
        }

        void AtualizarAnalisados()
        {
            var antes = _discoExplorado;
            Analisados.Clear();
            foreach (var d in Discos.Where(d => d.Analisado)) Analisados.Add(d);
            _discoExplorado = null;
            // Clearing _discoExplorado first forces the DiscoExplorado setter to run even when the
            // same disk is chosen again, so the map, the folder and the legend are rebuilt from
            // the new tree instead of keeping the old one.
            DiscoExplorado = Analisados.Contains(antes) ? antes : Analisados.FirstOrDefault();

            FiltroDisco = new GrupoChips().Com("Todos os discos", null);
            foreach (var d in Analisados) FiltroDisco.Com(d.Letra, d);
            // A new chip group replaces the old one on each analysis, so the handler is attached
            // to the new group only.
            FiltroDisco.Mudou += () => { RecalcularAntigos(); RecalcularMaiores(); };
            Avisar(nameof(FiltroDisco));
            Avisar(nameof(VariosDiscos));
            RecalcularAntigos();
            RecalcularMaiores();
        }

        // ------------------------------------------------------ maiores arquivos

        /// <summary>Em que tipos procurar: vídeo, compactado, instalador…</summary>
        public GrupoChips TiposMaiores { get; private set; }
        CancellationTokenSource _cancelarMaiores;
        bool _calculandoMaiores;

        public bool CalculandoMaiores
        {
            get { return _calculandoMaiores; }
            private set => Definir(ref _calculandoMaiores, value);
        }

        public async void RecalcularMaiores()
        {
            if (_cancelarMaiores != null) _cancelarMaiores.Cancel();
            var cts = _cancelarMaiores = new CancellationTokenSource();
            var raizes = RaizesFiltradas();
            var tipo = TiposMaiores.Valor as Categoria?;

            CalculandoMaiores = true;
            try
            {
                var conta = Task.Run(() => Core.Analise.Maiores(raizes, tipo, 300, cts.Token));
                // A replaced search may still be walking the tree after its cancel, so PararContas
                // waits for every search that has not ended, not only the latest.
                _tarefaMaiores = _tarefaMaiores.IsCompleted ? conta : Task.WhenAll(_tarefaMaiores, conta);
                var dados = await conta;
                // The list is sorted from the largest, so the first item sets the full-width bar
                // and the others are scaled against it.
                long referencia = dados.Count > 0 ? dados[0].Tamanho : 0;
                ItensMaiores = dados.Select(a => new LinhaItem(a, referencia)).ToList();
                Avisar(nameof(ItensMaiores));
            }
            catch (OperationCanceledException) { return; }
            // Only the latest run clears the busy flag. A run replaced by a newer one leaves it
            // on, so the spinner does not go out while the newer search is still working.
            if (cts == _cancelarMaiores) CalculandoMaiores = false;
        }

        // ----------------------------------------------------------- antigos
        public GrupoChips Idades { get; private set; }
        public GrupoChips TamanhosMinimos { get; private set; }
        public bool VariosDiscos => Analisados.Count > 1;
        bool _calculandoAntigos;

        public bool CalculandoAntigos
        {
            get { return _calculandoAntigos; }
            private set => Definir(ref _calculandoAntigos, value);
        }

        public string TotalAntigos
        {
            get { return _totalAntigos; }
            private set => Definir(ref _totalAntigos, value);
        }

        public string ResumoAntigos
        {
            get { return _resumoAntigos; }
            private set => Definir(ref _resumoAntigos, value);
        }

        public bool SemAntigos => TemAnalise && !_calculandoAntigos && _antigos.Count == 0;
        public string AntigosEscondidos => _antigos.Count <= LinhasMaximas ? null
            : "Mostrando os " + LinhasMaximas + " maiores de " + Core.Formato.Numero(_antigos.Count) + " itens.";

        bool _usarAcesso;

        /// <summary>Conta também a data em que o arquivo foi aberto (além de criado/modificado).</summary>
        public bool UsarAcesso
        {
            get { return _usarAcesso; }
            set
            {
                if (Definir(ref _usarAcesso, value)) RecalcularAntigos();
            }
        }

        public string TituloIdade
        {
            get
            {
                int anos = (int)Idades.Valor;
                return anos == 1 ? "há mais de 1 ano" : "há mais de " + anos + " anos";
            }
        }

        List<NoPasta> RaizesFiltradas()
        {
            var d = FiltroDisco.Valor as DiscoModelo;
            return d == null || d.Raiz == null ? Raizes.ToList() : new List<NoPasta> { d.Raiz };
        }

        CancellationTokenSource _cancelarAntigos;

        public async void RecalcularAntigos()
        {
            if (_cancelarAntigos != null) _cancelarAntigos.Cancel();
            var cts = _cancelarAntigos = new CancellationTokenSource();
            var raizes = RaizesFiltradas();
            // Worked example: chip 2 on a day in March gives a limit in March two years earlier;
            // anything last active before that counts as old.
            DateTime limite = DateTime.Now.AddYears(-(int)Idades.Valor);
            long minimo = (long)TamanhosMinimos.Valor;
            bool acesso = _usarAcesso;

            CalculandoAntigos = true;
            Avisar(nameof(TituloIdade));
            try
            {
                var conta = Task.Run(() => Core.Analise.Antigos(raizes, limite, acesso, minimo, cts.Token));
                // A replaced search may still be walking the tree after its cancel, so PararContas
                // waits for every search that has not ended, not only the latest.
                _tarefaAntigos = _tarefaAntigos.IsCompleted ? conta : Task.WhenAll(_tarefaAntigos, conta);
                var dados = await conta;
                _antigos = dados;
                long total = dados.Sum(i => i.No.Tamanho);
                long referencia = dados.Count > 0 ? dados[0].No.Tamanho : 0;
                ItensAntigos = dados.Take(LinhasMaximas).Select(i =>
                {
                    var ultimo = Datas.Converter(i.Atividade);
                    return new LinhaItem(i.No, referencia)
                    {
                        Etiqueta = i.Etiqueta,
                        Programa = i.Programa,
                        Aviso = !i.Programa ? null
                            : i.No is NoPasta && ((NoPasta)i.No).UnidadePrograma
                                ? "Programa ou jogo: se estiver instalado, desinstale em Configurações › Aplicativos em vez de apagar a pasta."
                                : "Tem programas ou jogos dentro: desinstale os que estiverem instalados antes de apagar.",
                        Quando = Core.Formato.Ha(ultimo),
                        QuandoData = "desde " + Core.Formato.MesAno(ultimo),
                    };
                }).ToList();
                TotalAntigos = Core.Formato.Bytes(total);
                int pastas = dados.Count(i => i.No.EhPasta);
                int arquivos = dados.Count - pastas;
                ResumoAntigos = Core.Formato.Numero(arquivos) + (arquivos == 1 ? " arquivo" : " arquivos")
                              + " e " + Core.Formato.Numero(pastas) + (pastas == 1 ? " pasta inteira" : " pastas inteiras")
                              + " sem mexer " + TituloIdade;
                Avisar(nameof(ItensAntigos));
                Avisar(nameof(AntigosEscondidos));
                // Menus[1].Itens[2] é "Antigos" (grupo Analisar, 3º item).
                Menus[1].Itens[2].Selo = total > 0 ? Core.Formato.Bytes(total) : null;
            }
            catch (OperationCanceledException) { return; }
            // Same rule as in the largest files: an older, cancelled or replaced run never
            // switches off the busy flag of the current one.
            if (cts == _cancelarAntigos) { CalculandoAntigos = false; Avisar(nameof(SemAntigos)); }
        }

        // ------------------------------------------ mandar para a Lixeira (Explorar e Antigos)

        // Manda o arquivo ou a pasta para a Lixeira do Windows, depois de confirmar.
        // Não apaga de verdade até alguém esvaziar a Lixeira; o espaço fica livre
        // depois disso.
        public void PedirLixeira(Core.No no)
        {
            // No dialog handler means there is no screen to confirm on, and nothing is ever sent
            // without confirming.
            if (no == null || Ocupado || PedirDialogo == null) return;
            var recusado = Core.Protecao.Motivo(no);
            if (recusado != null)
            {
                PedirDialogo(new Dialogo
                {
                    Titulo = "Este item não pode ir para a Lixeira",
                    Texto = no.Nome + ": " + recusado
                          + ". O Windows ou os programas precisam dele para funcionar.",
                    Primario = "Entendi",
                });
                return;
            }
            var disco = Discos.FirstOrDefault(d => d.Raiz != null && d.Raiz == no.Raiz);
            // Removable disks have no Recycle Bin, so deleting there would be final; the user is
            // sent to Explorer instead.
            if (disco != null && disco.Info.Removivel)
            {
                PedirDialogo(new Dialogo
                {
                    Titulo = "Este disco não tem Lixeira",
                    Texto = "Em pen drives e discos removíveis o Windows apaga de vez, sem passar pela Lixeira. Para você não perder nada sem querer, o TalneRel não apaga nesses discos. Se tiver certeza, abra no Explorer e apague por lá.",
                    Primario = "Abrir no Explorer",
                    Secundario = "Cancelar",
                    AcaoPrimaria = () => AbrirNoExplorer(no),
                });
                return;
            }
            var pasta = no as NoPasta;
            string oque = pasta != null
                ? "A pasta inteira (" + Core.Formato.Numero(pasta.QtdArquivos) + (pasta.QtdArquivos == 1 ? " arquivo, " : " arquivos, ") + Core.Formato.Bytes(no.Tamanho) + ")"
                : "O arquivo (" + Core.Formato.Bytes(no.Tamanho) + ")";
            string atencao = pasta == null ? null : (pasta.UnidadePrograma
                ? "Isto é um programa ou jogo. Se ele estiver instalado, o certo é desinstalar em Configurações › Aplicativos."
                : pasta.ContemPrograma
                    ? "Tem programas ou jogos dentro. Se algum estiver instalado, desinstale antes pelo Windows."
                    : null);
            PedirDialogo(new Dialogo
            {
                Titulo = "Mandar para a Lixeira?",
                Texto = no.Caminho + "\n\n" + oque + " vai para a Lixeira do Windows. Mudou de ideia? É só abrir a Lixeira e restaurar.\n\nO espaço fica livre quando a Lixeira for esvaziada.",
                Alerta = atencao,
                Primario = "Mandar para a Lixeira",
                Secundario = "Cancelar",
                Perigo = true,
                AcaoPrimaria = () => MandarParaLixeira(no),
            });
        }

        /// <summary>True enquanto a Lixeira está mexendo nos arquivos (mandar, restaurar, esvaziar).</summary>
        public bool MexendoNosArquivos { get; private set; }

        async void MandarParaLixeira(Core.No no)
        {
            if (Ocupado) return;
            Ocupado = true;
            Status = "MANDANDO PARA A LIXEIRA";
            // Path, size and root are read before the await, because the tree can change while the
            // send runs.
            string caminho = no.Caminho;
            long antes = no.Tamanho;
            var raiz = no.Raiz;

            MexendoNosArquivos = true;
            var enviado = await Core.Lixeira.EnviarAsync(caminho);
            MexendoNosArquivos = false;

            // Quem está lendo este disco numa tarefa de fundo é detido antes de o
            // TalneRel mexer na árvore.
            await PararContas();

            // Success is judged by whether the path still exists on disk, not by the returned
            // code, because a partial send can report an error and still remove part of the
            // folder.
            bool sumiu = !System.IO.File.Exists(caminho) && !System.IO.Directory.Exists(caminho);
            long liberado = 0;
            NoPasta nova = null;
            if (sumiu)
            {
                Core.Analise.Remover(no);
                liberado = antes;
            }
            else if (no is NoPasta && enviado.Item1 != Core.ResultadoLixeira.Cancelado)
            {
                // Pasta com um arquivo travado lá dentro: o que couber vai para a
                // Lixeira, e a pasta fica como está, contada pelo tamanho de verdade.
                // Fixed count of 4 workers for the rescan of one folder, independent of the disk
                // type used in the full analysis.
                nova = await Task.Run(() => new Core.Varredor(CancellationToken.None, 4).Varrer(caminho));
                // A search started by a chip during the re-read is stopped too before the tree changes.
                await PararContas();
                Core.Analise.Substituir((NoPasta)no, nova);
                // Worked example: a 10 GB folder where 2 GB stayed locked is re-read at 2 GB, so 8
                // GB is reported as moved to the Recycle Bin.
                liberado = antes - nova.Tamanho;
            }
            // The drive's Recycle Bin folder is re-read so the bytes that moved into it show up in
            // the tree; Nome of a root already ends in a backslash, e.g. "C:\" + "$Recycle.Bin".
            if (sumiu || nova != null) await ReLer(raiz.Nome + "$Recycle.Bin");
            Ocupado = false;
            Status = "PRONTO";
            // Screens are refreshed only after Ocupado is false, because the re-read and the new
            // counts should not run while the busy state still blocks the buttons. With the tree
            // unchanged, the searches stopped by PararContas are started again.
            if (sumiu || nova != null) AtualizarTelas(); else { RecalcularAntigos(); RecalcularMaiores(); }
            await CarregarLixeira();

            // An error dialog takes the place of the success notice, with the part that did go
            // when any did.
            if (enviado.Item1 == Core.ResultadoLixeira.Erro && PedirDialogo != null)
            {
                // Deu erro: a caixa mostra a mensagem e quanto chegou a ir para a Lixeira.
                PedirDialogo(new Dialogo
                {
                    Titulo = liberado > 0 ? "Só parte foi para a Lixeira" : "Não deu para mandar para a Lixeira",
                    Texto = enviado.Item2 + (liberado > 0 ? "\n\n" + Core.Formato.Bytes(liberado) + " foram para a Lixeira." : ""),
                    Primario = "Entendi",
                });
            }
            else if (liberado > 0 && Avisou != null)
            {
                Avisou(Core.Formato.Bytes(liberado) + " na Lixeira",
                       (sumiu ? no.Nome + " foi para a Lixeira." : "Parte de " + no.Nome + " foi para a Lixeira.")
                           + " O espaço fica livre quando você esvaziar a Lixeira (aba Lixeira, no menu).",
                       false);
            }
        }

        /// <summary>
        /// As contas de fundo percorrem a árvore em outras threads. Antes de mexer
        /// na árvore elas são canceladas e esperadas.
        /// </summary>
        async Task PararContas()
        {
            if (_cancelarAntigos != null) _cancelarAntigos.Cancel();
            if (_cancelarMaiores != null) _cancelarMaiores.Cancel();
            try { await Task.WhenAll(_tarefaAntigos, _tarefaMaiores); }
            catch { }
        }

        /// <summary>
        /// Relê um trecho da árvore e o põe no lugar do que estava lá; se o trecho
        /// sumiu, tira da árvore, e se é novo, enxerta na pasta conhecida mais próxima.
        /// </summary>
        async Task ReLer(string caminho)
        {
            // The trailing backslash is removed so the path matches the node paths and
            // GetDirectoryName climbs one folder per step.
            caminho = caminho.TrimEnd('\\');
            var raiz = Raizes.FirstOrDefault(r => caminho.StartsWith(r.Nome, StringComparison.OrdinalIgnoreCase));
            if (raiz == null) return;
            var existente = Core.Analise.Achar(raiz, caminho);
            if (existente != null)
            {
                // Replacing the root would swap the whole disk; a path that resolves to the root
                // is left as it is.
                if (existente.Pai == null) return;      // a raiz do disco não é relida
                var novo = await Task.Run(() => Core.Analise.Ler(caminho));
                // The re-read runs without touching the tree, and only after it finishes are the
                // background searches stopped; stopping them earlier would leave them stopped for
                // the whole disk read for nothing.
                await PararContas();
                var pai = existente.Pai;
                if (novo is NoPasta && existente is NoPasta)
                    Core.Analise.Substituir((NoPasta)existente, (NoPasta)novo);
                else
                {
                    Core.Analise.Remover(existente);
                    if (novo != null) Core.Analise.Adicionar(pai, novo);
                }
                return;
            }
            // O caminho não existia na árvore: sobe até bater numa pasta conhecida
            // e enxerta o trecho que falta.
            var sumiu = caminho;
            for (;;)
            {
                // GetDirectoryName returns null once the drive root is passed, which ends the
                // climb when no known folder is found.
                var acima = System.IO.Path.GetDirectoryName(sumiu);
                if (acima == null) return;
                var conhecida = Core.Analise.Achar(raiz, acima) as NoPasta;
                if (conhecida != null)
                {
                    string ler = sumiu;
                    var novo = await Task.Run(() => Core.Analise.Ler(ler));
                    await PararContas();
                    // The path is looked up again after the awaits, because another re-read may
                    // have grafted it meanwhile; without this check the same branch would be added
                    // twice.
                    if (novo != null && Core.Analise.Achar(raiz, ler) == null)
                        Core.Analise.Adicionar(conhecida, novo);
                    return;
                }
                sumiu = acima;
            }
        }

        void AtualizarTelas()
        {
            foreach (var d in Discos) d.AtualizarEspaco();
            Avisar(nameof(PercentualTotal));
            Avisar(nameof(TextoPercentualTotal));
            Avisar(nameof(ResumoTotal));

            var pasta = AindaNaArvore(_pastaAtual);
            // Setting PastaAtual to null and then back forces the setter past its equality check,
            // so the list, the breadcrumb trail and the summary are rebuilt even when the folder
            // object did not change but its children did.
            PastaAtual = null;
            PastaAtual = pasta;
            if (_discoExplorado != null)
            {
                Legenda = MontarLegenda(_discoExplorado.Raiz);
                Avisar(nameof(Legenda));
            }
            RecalcularAntigos();
            RecalcularMaiores();
        }

        /// <summary>
        /// A pasta segue na tela se ainda está na árvore. Se ela ou algum pai dela
        /// saiu, sobe até a última que ainda está lá.
        /// </summary>
        NoPasta AindaNaArvore(NoPasta p)
        {
            if (p == null) return null;
            var cadeia = new List<NoPasta>();
            for (var q = p; q != null; q = q.Pai) cadeia.Insert(0, q);
            // If the chain's top is no longer one of the analysed roots (the disk was analysed
            // again), the view falls back to the root of the disk being explored.
            if (!Raizes.Contains(cadeia[0])) return _discoExplorado == null ? null : _discoExplorado.Raiz;
            for (int i = 1; i < cadeia.Count; i++)
                if (!cadeia[i - 1].Filhos.Contains(cadeia[i])) return cadeia[i - 1];
            return p;
        }

        // ----------------------------------------------------------- lixeira

        public GrupoChips OrdemLixeira { get; private set; }
        bool _carregandoLixeira;

        public bool CarregandoLixeira
        {
            get { return _carregandoLixeira; }
            private set => Definir(ref _carregandoLixeira, value);
        }

        public string TotalLixeira
        {
            get { return _totalLixeira; }
            private set => Definir(ref _totalLixeira, value);
        }

        public string ResumoLixeira
        {
            get { return _resumoLixeira; }
            private set => Definir(ref _resumoLixeira, value);
        }

        public bool LixeiraVazia => ItensLixeira.Count == 0 && !_carregandoLixeira;
        public bool TemItensLixeira => ItensLixeira.Count > 0;
        public bool VariosDiscosLixeira => DiscosLixeira.Itens.Count > 2;
        public string LixeiraEscondidos => FiltradosLixeira().Count() <= LinhasMaximas ? null
            : "Mostrando os " + LinhasMaximas + " primeiros de " + Core.Formato.Numero(FiltradosLixeira().Count()) + " itens.";

        // Com um só disco escolhido no chip, o botão diz de qual disco é a Lixeira.
        public string TextoEsvaziar => (DiscosLixeira.Valor as string) != null
            ? "Esvaziar Lixeira do " + (string)DiscosLixeira.Valor
            : "Esvaziar Lixeira";

        // O filtro vale para a tela e para o esvaziar ao mesmo tempo; se fossem
        // cálculos separados, o botão esvaziava uma coisa e mostrava outra.
        IEnumerable<ItemLixeira> FiltradosLixeira()
        {
            string disco = DiscosLixeira.Valor as string;
            return disco != null ? _lixeira.Where(i => i.Disco == disco) : (IEnumerable<ItemLixeira>)_lixeira;
        }

        /// <inheritdoc cref="Core.Lixeira.Listar"/>
        public async Task CarregarLixeira()
        {
            // A second call during a load returns at once; Navegar to the Recycle Bin page and the
            // end of each file action can both trigger it.
            if (_carregandoLixeira) return;
            CarregandoLixeira = true;
            var raizes = Discos.Select(d => d.Info.Raiz).ToList();
            _lixeira = await Task.Run(() => Core.Lixeira.Listar(raizes));

            object antes = DiscosLixeira.Valor;
            var grupo = new GrupoChips().Com("Todos os discos", null);
            foreach (var disco in _lixeira.GroupBy(i => i.Disco).OrderBy(g => g.Key))
                grupo.Com(disco.Key + "  ·  " + Core.Formato.Bytes(disco.Sum(i => i.Tamanho)), disco.Key);
            // The previous drive filter is kept across reloads, so the screen stays on the same
            // drive after a restore or empty.
            grupo.Marcar(antes);
            grupo.Mudou += MostrarLixeira;
            DiscosLixeira = grupo;
            Avisar(nameof(DiscosLixeira));
            Avisar(nameof(VariosDiscosLixeira));

            long total = _lixeira.Sum(i => i.Tamanho);
            // The badge is found by position: Menus[2].Itens[0] is the Recycle Bin entry.
            Menus[2].Itens[0].Selo = total > 0 ? Core.Formato.Bytes(total) : null;
            CarregandoLixeira = false;
            MostrarLixeira();
        }

        void MostrarLixeira()
        {
            var itens = FiltradosLixeira().ToList();
            itens = (string)OrdemLixeira.Valor == "data"
                ? itens.OrderByDescending(i => i.Apagado).ToList()
                : itens.OrderByDescending(i => i.Tamanho).ToList();
            // The bar reference is the largest item even when sorting by date, so bars stay
            // comparable in both orders.
            long referencia = itens.Count > 0 ? itens.Max(i => i.Tamanho) : 0;
            ItensLixeira = itens.Take(LinhasMaximas).Select(i => new LinhaLixeira(i, referencia)).ToList();

            long total = itens.Sum(i => i.Tamanho);
            TotalLixeira = Core.Formato.Bytes(total);
            int pastas = itens.Count(i => i.EhPasta);
            int arquivos = itens.Count - pastas;
            ResumoLixeira = itens.Count == 0 ? "A Lixeira está vazia."
                : Core.Formato.Numero(arquivos) + (arquivos == 1 ? " arquivo" : " arquivos")
                + " e " + Core.Formato.Numero(pastas) + (pastas == 1 ? " pasta" : " pastas")
                + " ainda ocupando o disco";
            Avisar(nameof(ItensLixeira));
            Avisar(nameof(LixeiraVazia));
            Avisar(nameof(TemItensLixeira));
            Avisar(nameof(TextoEsvaziar));
            Avisar(nameof(LixeiraEscondidos));
        }

        /// <summary>
        /// Volta um item da Lixeira (arquivo ou pasta inteira) para o lugar onde
        /// estava e relê esse trecho da árvore.
        /// </summary>
        public async void Restaurar(LinhaLixeira linha)
        {
            if (Ocupado || linha == null) return;
            Ocupado = true; Status = "RESTAURANDO";
            MexendoNosArquivos = true;
            string destino = null; string erro = null;
            try { destino = await Task.Run(() => Core.Lixeira.Restaurar(linha.Item)); }
            catch (Exception ex) { erro = ex.Message; }
            MexendoNosArquivos = false;

            if (destino != null)
            {
                // Relê só de onde o item voltou (e a Lixeira dele) no lugar certo da árvore.
                await ReLer(destino);
                // The Recycle Bin folder of the item's drive is re-read as well, since the item
                // left it.
                await ReLer(linha.Item.Disco + "\\$Recycle.Bin");
            }
            Ocupado = false; Status = "PRONTO";
            AtualizarTelas();              // repõe na tela do mapa quem voltou / atualiza totais
            await CarregarLixeira();
            if (erro != null && PedirDialogo != null)
                PedirDialogo(new Dialogo { Titulo = "Não deu para restaurar", Texto = linha.Nome + "\n\n" + erro, Primario = "Entendi" });
            else if (destino != null && Avisou != null)
                Avisou(linha.Nome + " voltou", "Restaurado em " + destino + ".", true);
        }

        /// <summary>
        /// Pede a confirmação e só então chama <see cref="Esvaziar"/>.
        /// O botão carrega o nome do disco quando a Lixeira do chip está filtrada em um só,
        /// para não haver dúvida de qual disco vai ser esvaziado.
        /// </summary>
        public void PedirEsvaziar()
        {
            if (Ocupado || PedirDialogo == null) return;
            string disco = DiscosLixeira.Valor as string;
            var itens = FiltradosLixeira().ToList();
            if (itens.Count == 0) return;
            PedirDialogo(new Dialogo
            {
                Titulo = disco == null ? "Esvaziar a Lixeira?" : "Esvaziar a Lixeira do " + disco + "?",
                Texto = Core.Formato.Numero(itens.Count) + (itens.Count == 1 ? " item" : " itens")
                      + " (" + Core.Formato.Bytes(itens.Sum(i => i.Tamanho)) + ") "
                      + (itens.Count == 1 ? "será apagado" : "serão apagados") + " de vez, e o espaço volta para o disco.",
                Alerta = "Isto não dá para desfazer: depois de esvaziar, não há como restaurar. Confira a lista antes.",
                Primario = TextoEsvaziar,
                Secundario = "Cancelar",
                Perigo = true,
                AcaoPrimaria = () => Esvaziar(disco),
            });
        }

        /// <inheritdoc cref="Core.Lixeira.EsvaziarAsync"/>
        async void Esvaziar(string disco)
        {
            if (Ocupado) return;
            Ocupado = true; Status = "ESVAZIANDO A LIXEIRA";
            MexendoNosArquivos = true;
            long livreAntes = Discos.Sum(d => d.Info.Livre);
            // Bytes in the bin are taken before emptying, as a fallback when the free-space
            // difference is not positive.
            long naLixeira = FiltradosLixeira().Sum(i => i.Tamanho);
            // A drive is passed as its root with a backslash, e.g. "D:\"; null empties every
            // drive.
            int codigo = await Core.Lixeira.EsvaziarAsync(disco == null ? null : disco + "\\");
            MexendoNosArquivos = false;
            foreach (var raiz in Raizes.Where(r => disco == null || r.Nome.StartsWith(disco, StringComparison.OrdinalIgnoreCase)).ToList())
                await ReLer(raiz.Nome + "$Recycle.Bin");   // a Lixeira de cada disco varrido
            Ocupado = false; Status = "PRONTO";
            AtualizarTelas();
            await CarregarLixeira();
            // Worked example: 40 GB free before and 52 GB after reports +12 GB.
            long liberado = Discos.Sum(d => d.Info.Livre) - livreAntes;
            // Any item still listed for the chosen drive means the empty was partial; the code
            // from EsvaziarAsync is shown.
            if (_lixeira.Any(i => disco == null || i.Disco == disco) && PedirDialogo != null)
                PedirDialogo(new Dialogo { Titulo = "A Lixeira não foi esvaziada por inteiro",
                    Texto = "Alguns itens continuam lá (código " + codigo + "). Pode ser um arquivo aberto em outro programa: feche-o e tente de novo.",
                    Primario = "Entendi" });
            else if (Avisou != null)
                Avisou("+" + Core.Formato.Bytes(liberado > 0 ? liberado : naLixeira) + " livres", "A Lixeira foi esvaziada e o espaço voltou para o disco.", false);
        }

        // ------------------------------------------------------------- conta

        Conta _conta;

        /// <summary>
        /// Há uma conta com licença confirmada (ou o programa está no modo de captura).
        /// </summary>
        public bool Conectado => Simulacao || _conta != null;
        public string EmailConta => _conta == null ? "" : _conta.Email;

        string _emailLogin = "";
        public string EmailLogin
        {
            get { return _emailLogin; }
            set { if (Definir(ref _emailLogin, value)) ErroLogin = null; }
        }

        string _erroLogin;
        public string ErroLogin
        {
            get { return _erroLogin; }
            private set { if (Definir(ref _erroLogin, value)) Avisar(nameof(TemErroLogin)); }
        }
        public bool TemErroLogin => !string.IsNullOrEmpty(_erroLogin);

        bool _ativando;
        public bool Ativando
        {
            get { return _ativando; }
            private set { if (Definir(ref _ativando, value)) Avisar(nameof(TextoEntrar)); }
        }
        public string TextoEntrar => _ativando ? "CONFERINDO SUA COMPRA…" : "ENTRAR";

        void IniciarConta()
        {
            if (Simulacao) return;
            _conta = Conta.Carregar(true);
            if (_conta != null)
            {
                DateTime enviado;
                var estado = Licenca.EstadoLocal(_conta.Email, out enviado);
                if (estado != Licenca.Estado.Valida)
                {
                    // The e-mail is kept in the login field so the user only has to press Entrar
                    // again.
                    _emailLogin = _conta.Email;    // o campo já vem preenchido: é só digitar de volta
                    _conta = null;
                    if (estado == Licenca.Estado.Expirada)
                        _erroLogin = "Faz alguns dias que não conseguimos confirmar sua licença. Conecte-se à internet e clique em Entrar.";
                }
            }
            // O programa pode ficar aberto por dias: a licença é conferida de novo a cada 6 h.
            var conferencia = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
            conferencia.Tick += (s, e) => ConferirLicenca();
            conferencia.Start();
            // A stored account is checked once the interface goes idle, so start-up does not wait
            // for the network.
            if (_conta != null)
                Dispatcher.CurrentDispatcher.BeginInvoke((Action)ConferirLicenca, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Confere o e-mail na loja e, se a compra for confirmada, guarda a conta.
        /// </summary>
        public async Task<bool> Entrar()
        {
            if (Ativando || Simulacao) return false;
            var erro = Conta.Validar(EmailLogin);
            if (erro != null) { ErroLogin = erro; return false; }

            Ativando = true;
            ErroLogin = null;
            string email = EmailLogin;
            var resposta = await Task.Run(() => Licenca.Ativar(email, false));
            Ativando = false;

            if (!resposta.Ok) { ErroLogin = resposta.Mensagem; return false; }
            // Só entra quem a loja confirmou.
            _conta = Conta.Criar(email, null);
            _conta.Salvar();
            ErroLogin = null;
            AvisarConta();
            return true;
        }

        /// <summary>
        /// Confere de novo a licença da conta atual. Licença revogada, compra não
        /// encontrada ou licença local que já não vale: a conta sai e o campo de
        /// e-mail fica preenchido.
        /// </summary>
        public async void ConferirLicenca()
        {
            if (Simulacao || _conta == null || Ativando) return;
            string email = _conta.Email;
            DateTime enviado;
            var estado = Licenca.EstadoLocal(email, out enviado);
            var resposta = await Task.Run(() => Licenca.Conferir(email));
            // The account is left alone if it changed or signed out while the check was running,
            // so a late answer never signs out a different user.
            if (resposta.Ok || _conta == null || _conta.Email != email) return;
            // A network error alone keeps the user signed in while the local licence is still
            // valid; revoked, no purchase or an invalid local licence signs out.
            if (resposta.Erro == "revogada" || resposta.Erro == "sem_compra" || estado != Licenca.Estado.Valida)
            {
                EmailLogin = email;
                _conta = null;
                AvisarConta();
                ErroLogin = resposta.Erro == "rede"
                    ? "Faz alguns dias que não conseguimos confirmar sua licença. Conecte-se à internet e clique em Entrar."
                    : resposta.Mensagem;
            }
        }

        /// <summary>
        /// Esquece a conta e a licença desta máquina; o campo de e-mail fica preenchido.
        /// </summary>
        public void Sair()
        {
            if (Simulacao) return;
            Conta.Esquecer();
            Licenca.Esquecer();
            // The e-mail is read before _conta is cleared, or the field would come out empty.
            EmailLogin = _conta != null ? _conta.Email : "";
            _conta = null;
            AvisarConta();
        }

        /// <summary>
        /// Grava o guia em PDF na pasta do programa em LocalAppData e o abre no leitor
        /// padrão do Windows. Só depois de conectado. Se der erro, ele aparece no Status.
        /// </summary>
        public void AbrirGuia()
        {
            if (!Conectado) return;
            try
            {
                string pasta = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalneRel");
                System.IO.Directory.CreateDirectory(pasta);
                string pdf = System.IO.Path.Combine(pasta, "Guia-Limpeza-PC.pdf");
                // The PDF is written again on every open, replacing the copy from before.
                using (var fonte = typeof(AppModelo).Assembly.GetManifestResourceStream("Guia-Limpeza-PC.pdf"))
                using (var saida = System.IO.File.Create(pdf))
                    fonte.CopyTo(saida);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pdf) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Status = "NÃO FOI POSSÍVEL ABRIR O GUIA: " + ex.Message;
            }
        }

        void AvisarConta()
        {
            Avisar(nameof(Conectado));
            Avisar(nameof(EmailConta));
        }
    }
}
