/*
 * Screen models that the pages bind to: sidebar menu items and groups, filter chips kept in
 * single-choice groups, disk cards with space and analysis state, list rows for files, folders and
 * recycle-bin entries, and small records for dialogs, the breadcrumb trail and the type legend.
 * Most text, glyphs and colours are computed from an underlying core object (InfoDisco, No,
 * ItemLixeira) rather than stored. Notificavel types raise change notifications through Definir
 * and Avisar. Derived properties without setters are announced explicitly whenever the data under
 * them changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using TalneRel.Core;

namespace TalneRel
{
    // Uma coisa da barra lateral.
    public sealed class ItemMenu : Notificavel
    {
        public string Titulo { get; set; }
        public string Descricao { get; set; }
        public string Glifo { get; set; }
        public Pagina Destino { get; set; }
        public Action Acao { get; set; }
        string _selo;
        bool _ativo;
        public string Selo
        {
            get { return _selo; }
            // TemSelo is computed from _selo and has no setter, so its notification is raised
            // here, and only when Definir reports that the badge text actually changed.
            set { if (Definir(ref _selo, value)) Avisar("TemSelo"); }
        }
        public bool TemSelo { get { return !string.IsNullOrEmpty(_selo); } }
        public bool Ativo { get { return _ativo; } set { Definir(ref _ativo, value); } }
        /// <summary>
        /// The badge colour defaults to the danger brush unless a caller assigns another.
        /// </summary>
        public Brush CorSelo { get; set; } = Cores.Perigo;
    }

    public sealed class GrupoMenu
    {
        public string Nome { get; set; }
        public string NomeMaiusculo { get { return Nome.ToUpperInvariant(); } }
        public List<ItemMenu> Itens { get; set; }
    }

    public sealed class Chip : Notificavel
    {
        public string Texto { get; set; }
        public object Valor { get; set; }
        public GrupoChips Grupo { get; set; }
        bool _ativo;
        public bool Ativo { get { return _ativo; } set { Definir(ref _ativo, value); } }
    }

    // Um grupo de pílulas: só uma fica ativa por vez.
    public sealed class GrupoChips
    {
        /// <summary>
        /// Chips are only added through Com, which also sets each chip's back-reference to this
        /// group.
        /// </summary>
        public List<Chip> Itens { get; private set; } = new List<Chip>();
        public event Action Mudou;
        /// <summary>
        /// Adds a chip and returns the group so calls can be chained. The chip added to an empty
        /// list starts active. For example, Com("a",1).Com("b",2) leaves "a" active and "b"
        /// inactive.
        /// </summary>
        public GrupoChips Com(string texto, object valor)
        {
            Itens.Add(new Chip { Texto = texto, Valor = valor, Grupo = this, Ativo = Itens.Count == 0 });
            return this;
        }
        /// <summary>
        /// The value of the first active chip, or null when no chip is active or the group is
        /// empty.
        /// </summary>
        public object Valor
        {
            get
            {
                var c = Itens.FirstOrDefault(i => i.Ativo);
                return c == null ? null : c.Valor;
            }
        }
        /// <summary>
        /// Activates the chip whose value equals the given one, comparing with object.Equals. With
        /// no match it falls back to the first chip; with an empty list nothing is active. Unlike
        /// Escolher, it does not raise Mudou, so it suits setting state from code.
        /// </summary>
        public void Marcar(object valor)
        {
            var c = Itens.FirstOrDefault(i => Equals(i.Valor, valor)) ?? Itens.FirstOrDefault();
            foreach (var i in Itens) i.Ativo = (i == c);
        }
        public void Escolher(Chip chip)
        {
            // Clicking the chip that is already active does nothing and does not raise Mudou.
            if (chip.Ativo) return;
            foreach (var i in Itens) i.Ativo = (i == chip);
            if (Mudou != null) Mudou();
        }
    }

    // Um disco do computador, com o seu espaço e o estado da análise.
    public sealed class DiscoModelo : Notificavel
    {
        bool _selecionado;
        bool _explorado;
        bool _analisando;
        bool _analisado;
        double _progresso;
        string _textoProgresso;
        string _pastaAtual;
        string _resultado;

        public DiscoModelo(InfoDisco info)
        {
            Info = info;
            // The system disk starts selected; other disks start unselected.
            _selecionado = info.DoSistema;
        }

        public InfoDisco Info { get; private set; }
        public string Letra { get { return Info.Letra; } }
        public string Nome
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Info.Rotulo)) return Info.Rotulo;
                // Without a volume label the name falls back by kind: system disk first, then
                // removable, then local.
                return Info.DoSistema ? "Windows"
                     : Info.Removivel ? "Disco removível"
                     : "Disco local";
            }
        }
        public string Tipo
        {
            // An empty type shows only the file-system format; otherwise the two are joined with a
            // middle dot.
            get { return string.IsNullOrEmpty(Info.Tipo) ? Info.Formato : Info.Tipo + " · " + Info.Formato; }
        }
        public string Glifo
        {
            // Removable disks and types containing "USB" share one glyph; every other disk gets
            // the other.
            get { return Info.Removivel || Info.Tipo.Contains("USB") ? "\uE88E" : "\uEDA2"; }
        }

        public double PercentualUsado
        {
            // A 0–100 scale, with 0 when the total is unknown or zero. Example: 450 used of 500
            // gives 90, which makes QuaseCheio true.
            get { return Info.Total > 0 ? 100.0 * Info.Usado / Info.Total : 0; }
        }
        public string TextoPercentual
        {
            // Uses a 0–1 fraction, and Math.Max keeps a zero total from dividing by zero.
            get { return Formato.Percentual((double)Info.Usado / Math.Max(1L, Info.Total)); }
        }
        public string TextoEspaco
        {
            get { return Formato.Bytes(Info.Livre) + " livres de " + Formato.Bytes(Info.Total); }
        }
        public bool QuaseCheio { get { return PercentualUsado >= 90; } }
        public Brush CorUso { get { return QuaseCheio ? Cores.GradienteCheio : Cores.GradienteUso; } }

        /// <summary>
        /// Re-reads free space from the drive root. Any failure is swallowed and the previous Livre
        /// value is kept. The derived properties are notified either way.
        /// </summary>
        public void AtualizarEspaco()
        {
            try { Info.Livre = new System.IO.DriveInfo(Info.Raiz).TotalFreeSpace; }
            catch { }
            Avisar("PercentualUsado");
            Avisar("TextoPercentual");
            Avisar("TextoEspaco");
            Avisar("QuaseCheio");
            Avisar("CorUso");
        }

        /// <summary>
        /// Tipo and Glyph come from Info and have no setters. Callers change Info first, then call
        /// this so bindings refresh.
        /// </summary>
        public void AtualizarTipo()
        {
            Avisar("Tipo");
            Avisar("Glifo");
        }

        public bool Selecionado { get { return _selecionado; } set { Definir(ref _selecionado, value); } }
        public bool Explorado { get { return _explorado; } set { Definir(ref _explorado, value); } }

        public NoPasta Raiz { get; set; }
        public TimeSpan Duracao { get; set; }

        public bool Analisando { get { return _analisando; } set { Definir(ref _analisando, value); } }
        public bool Analisado { get { return _analisado; } set { Definir(ref _analisado, value); } }
        public double Progresso { get { return _progresso; } set { Definir(ref _progresso, value); } }
        public string TextoProgresso { get { return _textoProgresso; } set { Definir(ref _textoProgresso, value); } }
        public string PastaAtual { get { return _pastaAtual; } set { Definir(ref _pastaAtual, value); } }
        public string Resultado { get { return _resultado; } set { Definir(ref _resultado, value); } }
    }

    // Uma linha da lista: uma pasta ou um arquivo, com a sua barrinha de
    // proporção dentro da pasta em que estão.
    public sealed class LinhaItem
    {
        public LinhaItem(No no, long referencia)
        {
            No = no;
            // Bar fraction of this item relative to the reference size, capped at 1 and 0 for a
            // non-positive reference. Example: 300 of 1200 gives 0.25; 1500 of 1200 gives 1.
            Fracao = referencia > 0 ? Math.Min(1, (double)no.Tamanho / referencia) : 0;
            // Motivo stays null for unprotected items, and both Protegido and PodeLixeira are
            // derived from that null check.
            Motivo = Protecao.Motivo(no);

            var arq = no as NoArquivo;
            if (arq != null)
            {
                Glifo = Categorias.Glifo(arq.Tipo);
                Cor = Cores.DoTipo(arq.Tipo);
                Etiqueta = Categorias.Nome(arq.Tipo);
                Detalhe = "modificado " + Formato.Ha(arq.DataModificado);
                // A cloud-only file replaces the modified-date text with this note.
                if (arq.NaNuvem) Detalhe = "só na nuvem (não ocupa o disco)";
            }
            else
            {
                // Any node that is not a NoArquivo is treated as a folder here.
                var pasta = (NoPasta)no;
                Glifo = pasta.UnidadePrograma ? Categorias.Glifo(Categoria.Programa) : Categorias.GlifoPasta;
                Cor = pasta.UnidadePrograma ? Cores.DoTipo(Categoria.Programa) : Cores.Pasta;
                Etiqueta = pasta.UnidadePrograma ? "Programa ou jogo" : null;
                // One file uses the singular word. Denied access takes precedence over the
                // last-activity text, and an activity value of 0 adds nothing.
                Detalhe = Formato.Numero(pasta.QtdArquivos) + (pasta.QtdArquivos == 1 ? " arquivo" : " arquivos")
                        + (pasta.Negada ? " · sem acesso"
                           : pasta.Atividade > 0 ? " · mexida por último " + Formato.Ha(Datas.Converter(pasta.Atividade)) : "");
            }
        }

        public No No { get; private set; }
        public string Nome { get { return No.Nome; } }
        public string Caminho { get { return No.Caminho; } }
        /// <summary>
        /// Top-level nodes have no parent, so their own name stands in for the containing folder.
        /// </summary>
        public string Pasta { get { return No.Pai == null ? No.Nome : No.Pai.Caminho; } }
        public bool EhPasta { get { return No.EhPasta; } }
        public string Tamanho { get { return Formato.Bytes(No.Tamanho); } }
        public double Fracao { get; private set; }
        public double Percentual { get { return Fracao * 100; } }
        public string TextoPercentual { get { return Formato.Percentual(Fracao); } }
        public string Glifo { get; set; }
        public Brush Cor { get; set; }
        public string Etiqueta { get; set; }
        public bool TemEtiqueta { get { return !string.IsNullOrEmpty(Etiqueta); } }
        public string Detalhe { get; set; }

        public string Motivo { get; private set; }
        public bool Protegido { get { return Motivo != null; } }
        public bool PodeLixeira { get { return Motivo == null; } }
        public bool Programa { get; set; }
        public string Aviso { get; set; }
        public string Quando { get; set; }
        public string QuandoData { get; set; }
    }

    // Uma linha da lixeira.
    public sealed class LinhaLixeira
    {
        public LinhaLixeira(ItemLixeira item, long referencia)
        {
            Item = item;
            // Folders use Categoria.Outro for the type but still get the folder glyph and colour.
            // Files are categorised from their name.
            var tipo = item.EhPasta ? Categoria.Outro : Categorias.DoNome(item.Nome);
            Glifo = item.EhPasta ? Categorias.GlifoPasta : Categorias.Glifo(tipo);
            Cor = item.EhPasta ? Cores.Pasta : Cores.DoTipo(tipo);
            // Share of the reference on a 0–100 scale. Unlike LinhaItem, it is not capped at 100.
            Percentual = referencia > 0 ? 100.0 * item.Tamanho / referencia : 0;
        }

        public ItemLixeira Item { get; private set; }
        public string Nome { get { return Item.Nome; } }
        public string Veio
        {
            get
            {
                // GetDirectoryName yields null or empty for a root such as "C:\", and then the
                // full origin is shown. For "C:\a\b.txt" the text is "veio de C:\a".
                var pai = System.IO.Path.GetDirectoryName(Item.Origem);
                return "veio de " + (string.IsNullOrEmpty(pai) ? Item.Origem : pai);
            }
        }
        public string Quando { get { return "apagado " + Formato.Ha(Item.Apagado); } }
        public string Data { get { return Formato.Data(Item.Apagado); } }
        public string Tamanho { get { return Formato.Bytes(Item.Tamanho); } }
        public double Percentual { get; private set; }
        public string Glifo { get; private set; }
        public Brush Cor { get; private set; }
    }

    // Uma caixa de aviso que o app monta na hora.
    public sealed class Dialogo
    {
        public string Titulo { get; set; }
        public string Texto { get; set; }
        public string Alerta { get; set; }
        public string Primario { get; set; }
        public string Secundario { get; set; }
        public bool Perigo { get; set; }
        public Action AcaoPrimaria { get; set; }
    }

    public sealed class PassoTrilha
    {
        public string Nome { get; set; }
        public NoPasta Pasta { get; set; }
        /// <summary>
        /// Marks the final step of the trail.
        /// </summary>
        public bool Ultimo { get; set; }
    }

    public sealed class LegendaTipo
    {
        public Categoria Tipo { get; set; }
        public string Nome { get { return Categorias.Nome(Tipo); } }
        public Brush Cor { get { return Cores.DoTipo(Tipo); } }
        public string Tamanho { get; set; }
        /// <summary>
        /// Legend name and colour follow Tipo, so only size and percentage are assigned.
        /// </summary>
        public double Percentual { get; set; }
    }
}
