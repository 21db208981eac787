/*
 * Draws the folder in Pasta as a squarified map of nested rectangles. Reconstruir rebuilds a flat
 * list of Bloco whenever Pasta or the size changes, recursing into subfolders big enough to hold
 * content below their header. DesenharMapa paints that list into one DrawingVisual. DesenharRealce
 * paints the selection outline, the hover outline and the tooltip into a second visual on top, so
 * mouse movement redraws only that overlay. Mouse handlers hit-test the list from back to front,
 * update the two-way bindable Selecionado, and raise AbrirPasta, MostrarNoExplorer or Subir.
 * Fonts, brushes and pens are frozen statics shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TalneRel.Core;

namespace TalneRel.Controles
{
    /// <summary>
    /// Desenha, dentro de uma área, os tamanhos dos itens da pasta aberta como
    /// um bloco de área proporcional cada um (mapa quadricular); subpastas grandes
    /// mostram seus itens aninhados. O clique seleciona, o clique duplo abre a
    /// pasta ou mostra o item no Explorer, e o botão direito ou voltar sobe um nível.
    /// </summary>
    public sealed class MapaDisco : FrameworkElement
    {
        /// <summary>
        /// Any change of folder rebuilds the whole layout and drops the hover state.
        /// </summary>
        public static readonly DependencyProperty PastaProperty = DependencyProperty.Register(
            nameof(Pasta), typeof(NoPasta), typeof(MapaDisco),
            new PropertyMetadata(null, (d, e) => ((MapaDisco)d).Reconstruir()));

        /// <summary>
        /// A selection change only redraws the overlay. If the selected node has no block of its
        /// own (it is too small or lumped into the rest), no outline is drawn.
        /// </summary>
        public static readonly DependencyProperty SelecionadoProperty =
            DependencyProperty.Register(
                nameof(Selecionado), typeof(No), typeof(MapaDisco),
                new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, e) => ((MapaDisco)d).DesenharRealce()));

        public NoPasta Pasta
        {
            get { return (NoPasta)GetValue(PastaProperty); }
            set { SetValue(PastaProperty, value); }
        }

        public No Selecionado
        {
            get { return (No)GetValue(SelecionadoProperty); }
            set { SetValue(SelecionadoProperty, value); }
        }

        // ao clicar-2x numa pasta dentro do mapa
        public event Action<NoPasta> AbrirPasta;
        public event Action<No> MostrarNoExplorer;
        // clique com o botão direito ou botão "voltar" do mouse
        public event Action Subir;

        /// <summary>
        /// Height of the label band at the top of a folder block. Nested content starts below it.
        /// </summary>
        private const double Cabecalho = 17;   // Altura do rótulo no topo da pasta
        /// <summary>
        /// Compared with each item's area in square pixels, not with a side length.
        /// </summary>
        private const double AreaMinima = 10;  // Em px. Abaixo disto os itens viram o "resto".
        /// <summary>
        /// Recursion stops once the list holds more than this many blocks. Levels already in
        /// progress still add their own children, so the final count can go past it.
        /// </summary>
        private const int LimiteBlocos = 25000;

        /// <summary>
        /// One drawn rectangle. For a rest block, No is the folder that contains the grouped items,
        /// and QtdResto and TamanhoResto are their count and total bytes. Nivel is the nesting
        /// depth, 0 for direct children of Pasta.
        /// </summary>
        private sealed class Bloco
        {
            public Rect R;
            public No No;
            public bool Resto;
            public int QtdResto;
            public long TamanhoResto;
            public int Nivel;
        }

        /// <summary>
        /// Filled in pre-order: each folder comes before its nested blocks. Achar depends on this
        /// order.
        /// </summary>
        private readonly List<Bloco> _blocos = new List<Bloco>();

        /// <summary>
        /// _mapa is visual 0 and is drawn below _realce, which is visual 1.
        /// </summary>
        private readonly DrawingVisual _mapa = new DrawingVisual();
        private readonly DrawingVisual _realce = new DrawingVisual();

        public MapaDisco()
        {
            AddVisualChild(_mapa);
            AddVisualChild(_realce);
            // Recorta o desenho aos limites do controle.
            ClipToBounds = true;
            Focusable = false;
            SizeChanged += (s, e) => Reconstruir();
        }

        /// <summary>
        /// Matches the two visuals added in the constructor. Any index other than 0 returns
        /// _realce.
        /// </summary>
        protected override int VisualChildrenCount { get { return 2; } }
        protected override Visual GetVisualChild(int i)
        {
            return i == 0 ? _mapa : _realce;
        }

        // HitTest precisa cair no retângulo do controle inteiro, não só nos
        // desenhos do _mapa e do _realce, senão fora dos retângulos os eventos
        // do mouse passariam direto.
        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        }

        // Área: uma pasta por vez, com as subpastas aninhadas dentro dela.

        private void Reconstruir()
        {
            // The hovered block is cleared because the old Bloco instances leave the list.
            _blocos.Clear();
            _sobMouse = null;
            var p = Pasta;
            double w = ActualWidth, h = ActualHeight;
            if (p != null && w > 4 && h > 4)
            {
                // The layout is inset 1 px on every side so the outer borders stay inside the
                // clip.
                Distribuir(new Rect(1, 1, w - 2, h - 2), p, 0);
            }
            DesenharMapa();
            DesenharRealce();
        }

        /// <summary>
        /// escala converts bytes to square pixels so that the blocks fill the area. Example: a
        /// 200×100 area for a 1000-byte folder gives escala 20, so a 300-byte child gets 6000 px².
        /// </summary>
        private void Distribuir(Rect area, NoPasta pasta, int nivel)
        {
            double total = pasta.Tamanho;
            // A folder whose total is zero or negative adds nothing at this level.
            if (total <= 0) { return; }
            double escala = area.Width * area.Height / total;

            var tamanho = new List<double>();
            var no = new List<No>();
            long resto = 0;
            int qResto = 0;
            // Items are taken in the order of Filhos. Once one falls below AreaMinima, every later
            // item joins the rest even if it is larger. Example: with areas 500, 8, 50, only 500
            // is placed and the rest covers 58 px².
            foreach (var f in pasta.Filhos)
            {
                // Zero-size children are skipped entirely and not counted in the rest.
                if (f.Tamanho <= 0) { continue; }
                double areaItem = f.Tamanho * escala;
                // Os itens menores e os que vêm depois deles viram o "resto"
                if (areaItem < AreaMinima || qResto > 0)
                {
                    resto += f.Tamanho; qResto++;
                }
                else
                {
                    tamanho.Add(areaItem);
                    no.Add(f);
                }
            }
            // The rest goes last, marked by a null entry in no, so it lands in the final strip.
            if (resto > 0) { tamanho.Add(resto * escala); no.Add(null); }
            if (no.Count == 0) { return; }

            var r = Quadricular(tamanho, area);
            for (int i = 0; i < no.Count; i++)
            {
                // Rounding can shrink a thin rectangle to under 1 px, and such items are simply
                // not drawn.
                var ri = Arredondar(r[i]);
                if (ri.Width < 1 || ri.Height < 1) { continue; }
                var n = no[i];
                if (n == null)
                {
                    _blocos.Add(new Bloco
                    {
                        R = ri, No = pasta, Resto = true, QtdResto = qResto,
                        TamanhoResto = resto, Nivel = nivel
                    });
                    continue;
                }
                _blocos.Add(new Bloco { R = ri, No = n, Nivel = nivel });
                var sub = n as NoPasta;
                // Recursion needs at least 30×29 px. A 30×29 block yields an interior of 24×9: 3
                // px off each side and the bottom, and the 17 px header off the top.
                if (sub != null && _blocos.Count <= LimiteBlocos
                    && ri.Width >= 30 && ri.Height >= 29)
                {
                    // Continua na área abaixo do cabeçalho
                    var miolo = new Rect(ri.X + 3, ri.Y + Cabecalho,
                                         ri.Width - 6, ri.Height - Cabecalho - 3);
                    if (miolo.Width >= 6 && miolo.Height >= 6)
                    {
                        Distribuir(miolo, sub, nivel + 1);
                    }
                }
            }
        }

        // Fronteiras em pixel inteiro: adjacentes compartilham a borda exata.
        private static Rect Arredondar(Rect r)
        {
            double x1 = Math.Round(r.Left), y1 = Math.Round(r.Top);
            double x2 = Math.Round(r.Right), y2 = Math.Round(r.Bottom);
            return new Rect(x1, y1, Math.Max(0, x2 - x1), Math.Max(0, y2 - y1));
        }

        /// <summary>
        /// Squarified layout. Each pass fills one strip along the shorter side of the remaining
        /// rectangle, adding values while the strip's worst aspect ratio does not get worse. The
        /// values are areas, so the strip thickness is their sum divided by that side. It returns
        /// one Rect per input value, in the same order.
        /// </summary>
        private static List<Rect> Quadricular(List<double> v, Rect area)
        {
            var res = new List<Rect>(v.Count);
            var sobra = area;
            int cursor = 0;
            int n = v.Count;
            while (cursor < n)
            {
                double dim = Math.Min(sobra.Width, sobra.Height);
                // A degenerate remainder still gets zero-size rectangles for every leftover value.
                // This keeps the result aligned index by index with the input, which Distribuir
                // relies on.
                if (dim <= 0)
                {
                    while (cursor < n) { res.Add(new Rect(sobra.X, sobra.Y, 0, 0)); cursor++; }
                    break;
                }
                int fim = cursor;
                double soma = 0, piorAnterior = double.MaxValue;
                while (fim < n)
                {
                    double novaSoma = soma + v[fim];
                    double d2 = dim * dim;
                    // The ratio is estimated from the strip's first value and the newly added one.
                    // Example with dim 100: 6000 alone gives 1.67, adding 3000 gives 2.7, so the
                    // strip keeps 6000 alone with a thickness of 60.
                    double pior = Math.Max(d2 * v[cursor] / (novaSoma * novaSoma),
                                           novaSoma * novaSoma / (d2 * v[fim]));
                    if (fim > cursor && pior > piorAnterior) { break; }
                    piorAnterior = pior; soma = novaSoma; fim++;
                }
                double espessura = soma / dim;
                // If the rectangle is wider than tall, the strip is a column on the left with
                // items stacked downward, and the remainder shifts right. Otherwise it is a row on
                // top.
                if (sobra.Width >= sobra.Height)
                {
                    double y = sobra.Y;
                    for (int i = cursor; i < fim; i++)
                    {
                        double alt = v[i] / espessura;
                        res.Add(new Rect(sobra.X, y, espessura, alt));
                        y += alt;
                    }
                    sobra = new Rect(sobra.X + espessura, sobra.Y,
                                     Math.Max(0, sobra.Width - espessura), sobra.Height);
                }
                else
                {
                    double x = sobra.X;
                    for (int i = cursor; i < fim; i++)
                    {
                        double larg = v[i] / espessura;
                        res.Add(new Rect(x, sobra.Y, larg, espessura));
                        x += larg;
                    }
                    sobra = new Rect(sobra.X, sobra.Y + espessura,
                                     sobra.Width, Math.Max(0, sobra.Height - espessura));
                }
                cursor = fim;
            }
            return res;
        }

        /// <summary>
        /// Pixels-per-DIP of the current monitor, passed to FormattedText so text is laid out for
        /// the actual DPI.
        /// </summary>
        private double Dip { get { return VisualTreeHelper.GetDpi(this).PixelsPerDip; } }

        private FormattedText Texto(string texto, double tamanho, Brush cor, Typeface fonte)
        {
            return new FormattedText(texto, CultureInfo.CurrentCulture,
                                     FlowDirection.LeftToRight, fonte, tamanho, cor, Dip);
        }

#region desenho

        private static readonly Typeface Fonte, FonteNormal;
        private static readonly Brush Branco = Congelar(new SolidColorBrush(
            Color.FromRgb(232, 236, 244))), Suave = Congelar(new SolidColorBrush(
            Color.FromRgb(135, 147, 171)));
        /// <summary>
        /// Background per nesting depth. Depths beyond the last entry reuse the last shade.
        /// </summary>
        private static readonly Brush[] FundoPasta;
        private static readonly Pen BordaPasta;
        private static readonly Brush FundoResto;
        private static readonly Pen BordaResto;
        private static readonly Pen CanetaRealce, CanetaSelecao;
        private static readonly Brush FundoRealce, FundoDica;
        private static readonly Pen BordaDica;

        /// <summary>
        /// Filled for every category in Categorias.Todas. DesenharMapa indexes it directly by file
        /// Tipo.
        /// </summary>
        private static readonly Dictionary<Categoria, Tuple<Brush, Pen>> PorTipo =
            new Dictionary<Categoria, Tuple<Brush, Pen>>();

        static MapaDisco()
        {
            Fonte = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
                                 FontWeights.SemiBold, FontStretches.Normal);
            FonteNormal = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
                                 FontWeights.Normal, FontStretches.Normal);

            FundoPasta = new[] {
                Cor("#121824"), Cor("#151C29"), Cor("#18202E"),
                Cor("#1B2433"), Cor("#1E2838"), Cor("#212C3D") };
            BordaPasta = Congelar(new Pen(Cor("#283146"), 1.0));
            FundoResto = Cor("#0D1118");
            BordaResto = Congelar(new Pen(Cor("#1D2331"), 1.0));

            CanetaRealce = Congelar(new Pen(Cor("#CCFFFFFF"), 1.5));
            FundoRealce = Cor("#14FFFFFF");
            CanetaSelecao = Congelar(new Pen(Cor("#00E5A0"), 2.5));

            FundoDica = Cor("#F2121822");
            BordaDica = Congelar(new Pen(Cor("#3A4560"), 1.0));

            foreach (var t in Categorias.Todas)
            {
                var c = Categorias.Cor(t);
                // Vertical gradient of the category colour, from alpha 72 down to alpha 34, with a
                // border in the same hue at alpha 144.
                var g = new LinearGradientBrush(
                    Color.FromArgb(72, c.R, c.G, c.B),
                    Color.FromArgb(34, c.R, c.G, c.B), 90);
                PorTipo[t] = Tuple.Create<Brush, Pen>(
                    Congelar(g),
                    Congelar(new Pen(new SolidColorBrush(
                        Color.FromArgb(144, c.R, c.G, c.B)), 1.0)));
            }
        }

        private void DesenharMapa()
        {
            using (var dc = _mapa.RenderOpen())
            {
                // With a folder set but no blocks, a centred message is drawn instead of a map.
                if (_blocos.Count == 0)
                {
                    if (Pasta != null && ActualWidth > 0)
                    {
                        var t = Texto("Esta pasta está vazia", 14, Suave, FonteNormal);
                        dc.DrawText(t, new Point((ActualWidth - t.Width) / 2,
                                                 (ActualHeight - t.Height) / 2));
                    }
                    return;
                }
                foreach (var b in _blocos)
                {
                    var r = b.R;
                    if (b.Resto)
                    {
                        dc.DrawRectangle(FundoResto, BordaResto, r);
                        // A rest block is labelled only when it is at least 70×30 px.
                        if (r.Width >= 70 && r.Height >= 30)
                        {
                            Centralizar(dc, r,
                                Formato.Numero(b.QtdResto)
                                    + (b.QtdResto == 1 ? " item menor" : " itens menores"),
                                Formato.Bytes(b.TamanhoResto), Suave);
                        }
                    }
                    else if (b.No is NoPasta)
                    {
                        // Pasta: rótulo no topo, interior para os níveis de dentro.
                        dc.DrawRectangle(FundoPasta[Math.Min(b.Nivel, FundoPasta.Length - 1)],
                                         BordaPasta, r);
                        // The clip keeps the name inside the header band with 4 px margins. The
                        // size is added only if both texts fit with 18 px to spare.
                        if (r.Width >= 30 && r.Height >= 14)
                        {
                            dc.PushClip(new RectangleGeometry(new Rect(
                                r.X + 4, r.Y, Math.Max(0, r.Width - 8),
                                Math.Min(r.Height, Cabecalho))));
                            var nome = Texto(b.No.Nome, 11, Branco, Fonte);
                            dc.DrawText(nome, new Point(r.X + 5, r.Y + 1.5));
                            var tam = Texto(Formato.Bytes(b.No.Tamanho), 10.5, Suave, FonteNormal);
                            if (nome.Width + tam.Width + 18 < r.Width)
                            {
                                dc.DrawText(tam, new Point(r.X + 5 + nome.Width + 7, r.Y + 2));
                            }
                            dc.Pop();
                        }
                    }
                    else
                    {
                        var a = (NoArquivo)b.No;
                        var pt = PorTipo[a.Tipo];
                        dc.DrawRectangle(pt.Item1, pt.Item2, r);
                        // A file gets name and size from 46×30 px, the name only from 36×15 px,
                        // and no label below that.
                        if (r.Width >= 46 && r.Height >= 30)
                        {
                            Centralizar(dc, r, a.Nome, Formato.Bytes(a.Tamanho), Branco);
                        }
                        else if (r.Width >= 36 && r.Height >= 15)
                        {
                            Centralizar(dc, r, a.Nome, null, Branco);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Centres one or two lines vertically in r. The first line is cut with an ellipsis to the
        /// width minus 8. The second line is dropped if it is wider than the width minus 6. The
        /// first line's left offset never goes below 4 px.
        /// </summary>
        private void Centralizar(DrawingContext dc, Rect r, string linha1,
                                 string linha2, Brush cor)
        {
            var t1 = Texto(linha1, 11, cor, Fonte);
            t1.MaxTextWidth = Math.Max(1, r.Width - 8);
            t1.MaxLineCount = 1;
            t1.Trimming = TextTrimming.CharacterEllipsis;
            FormattedText t2 = linha2 == null ? null
                : Texto(linha2, 10.5, Suave, FonteNormal);
            double altura = t1.Height + (t2 != null ? t2.Height : 0);
            double y0 = r.Y + (r.Height - altura) / 2;
            dc.PushClip(new RectangleGeometry(r));
            dc.DrawText(t1, new Point(r.X + Math.Max(4, (r.Width - t1.WidthIncludingTrailingWhitespace) / 2), y0));
            if (t2 != null && t2.Width < r.Width - 6)
            {
                dc.DrawText(t2, new Point(r.X + (r.Width - t2.Width) / 2, y0 + t1.Height));
            }
            dc.Pop();
        }

        /// <summary>
        /// The overlay is rebuilt from scratch on each call: the selection outline first, then the
        /// hover fill, outline and tooltip.
        /// </summary>
        private void DesenharRealce()
        {
            using (var dc = _realce.RenderOpen())
            {
                // A seleção é desenhada sempre, mesmo com o mouse fora do mapa
                var sel = Selecionado;
                if (sel != null)
                {
                    // Uses the first non-rest block for the selected node, so clicking a rest
                    // block never produces a selection outline.
                    var esse = _blocos.Find(x => !x.Resto && x.No == sel);
                    if (esse != null)
                    {
                        // The 2.5 px pen is inset by half its width so the whole stroke stays
                        // inside the block.
                        dc.DrawRectangle(null, CanetaSelecao, Encolher(esse.R, 1.25));
                    }
                }
                if (_sobMouse == null) { return; }
                dc.DrawRectangle(FundoRealce, CanetaRealce, Encolher(_sobMouse.R, 0.75));
                DesenharDica(dc, _sobMouse);
            }
        }

        private static Rect Encolher(Rect r, double d)
        {
            return new Rect(r.X + d, r.Y + d, Math.Max(0, r.Width - 2 * d), Math.Max(0, r.Height - 2 * d));
        }

        /// <summary>
        /// The tooltip lines depend on the block kind. The box appears 16 px right of and 18 px
        /// below the cursor. It flips to the left or above if it would cross the right or bottom
        /// edge minus 4 px, and never starts closer than 4 px to the left or top.
        /// </summary>
        private void DesenharDica(DrawingContext dc, Bloco b)
        {
            var linhas = new List<FormattedText>();
            var pasta = Pasta;
            if (b.Resto)
            {
                linhas.Add(Texto(Formato.Numero(b.QtdResto) + " itens pequenos em " + b.No.Nome,
                                 12, Branco, Fonte));
                linhas.Add(Texto(Formato.Bytes(b.TamanhoResto), 12, Suave, FonteNormal));
            }
            else
            {
                var n = b.No;
                var nome = Texto(n.Nome, 12.5, Branco, Fonte);
                nome.MaxTextWidth = 380;
                nome.MaxLineCount = 1;
                nome.Trimming = TextTrimming.CharacterEllipsis;
                linhas.Add(nome);
                string tam = Formato.Bytes(n.Tamanho);
                if (pasta != null && pasta.Tamanho > 0)
                {
                    // The share is relative to the opened folder, not the item's direct parent.
                    // Example: a 50 MB item in a 200 MB Pasta gives Percentual(0.25).
                    tam += "  ·  " + Formato.Percentual((double)n.Tamanho / pasta.Tamanho)
                               + " desta pasta";
                }
                linhas.Add(Texto(tam, 12, Suave, FonteNormal));
                var sub = n as NoPasta;
                if (sub != null)
                {
                    linhas.Add(Texto(Formato.Numero(sub.QtdArquivos) + " arquivos  ·  mexido por último "
                                     + Formato.Ha(Datas.Converter(sub.Atividade)), 11.5, Suave, FonteNormal));
                    if (Protecao.EhPastaWindows(sub))
                    {
                        linhas.Add(Texto("Parte dos arquivos do Windows aparece em dois lugares (hard links): o tamanho real é menor.", 11, Suave, FonteNormal));
                    }
                }
                else
                {
                    var a = (NoArquivo)n;
                    linhas.Add(Texto(Categorias.Nome(a.Tipo) + "  ·  modificado "
                                     + Formato.Ha(a.DataModificado), 11.5, Suave, FonteNormal));
                }
                // A warning line in amber is added only when Protecao.Motivo returns a reason.
                var motivo = Protecao.Motivo(n);
                if (motivo != null)
                {
                    linhas.Add(Texto("\uE72E  " + motivo + " — não apague",
                                     11.5, new SolidColorBrush(Color.FromRgb(255, 176, 32)), FonteNormal));
                }
            }

            // The width is the widest line plus 12 px padding on each side. The height adds 2 px
            // per line plus 18 px.
            double w = 0, h = 0;
            foreach (var l in linhas) { w = Math.Max(w, l.Width); h += l.Height + 2; }
            w += 24; h += 18;
            double x = _mouse.X + 16, y = _mouse.Y + 18;
            if (x + w > ActualWidth - 4) { x = Math.Max(4, _mouse.X - w - 12); }
            if (y + h > ActualHeight - 4) { y = Math.Max(4, _mouse.Y - h - 12); }
            dc.DrawRoundedRectangle(FundoDica, BordaDica, new Rect(x, y, w, h), 10, 10);
            double yy = y + 9;
            foreach (var l in linhas)
            {
                dc.DrawText(l, new Point(x + 12, yy));
                yy += l.Height + 2;
            }
        }

#endregion

#region toque e clique

        /// <summary>
        /// _sobMouse is the block under the cursor, and null outside the control or after a
        /// rebuild. _mouse is the last cursor position, used to place the tooltip.
        /// </summary>
        private Bloco _sobMouse;
        private Point _mouse;

        private Bloco Achar(Point p)
        {
            // Searching from the end finds nested blocks, which were added after their folder,
            // before the folder itself, so the deepest hit wins.
            for (int i = _blocos.Count - 1; i >= 0; i--)
            {
                if (_blocos[i].R.Contains(p)) { return _blocos[i]; }
            }
            return null;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            _mouse = e.GetPosition(this);
            _sobMouse = Achar(_mouse);
            DesenharRealce();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            _sobMouse = null;
            DesenharRealce();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            var b = Achar(e.GetPosition(this));
            if (b == null) { return; }
            if (e.ClickCount == 2)
            {
                var sub = b.No as NoPasta;
                // A double-click on a subfolder opens it. On a nested rest it opens the folder
                // that holds those items. On the top-level rest it does nothing. Only file blocks
                // reach MostrarNoExplorer.
                if (sub != null && (!b.Resto || sub != Pasta))
                {
                    if (AbrirPasta != null) { AbrirPasta(sub); }
                }
                else if (!b.Resto && MostrarNoExplorer != null)
                {
                    MostrarNoExplorer(b.No);
                }
            }
            else
            {
                // A single click on a rest block clears the selection.
                Selecionado = b.Resto ? null : b.No;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Releasing the right button anywhere on the control raises Subir.
        /// </summary>
        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonUp(e);
            if (Subir != null) { Subir(); }
            e.Handled = true;
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            // XButton1 is the mouse's back button.
            if (e.ChangedButton == MouseButton.XButton1 && Subir != null)
            {
                Subir(); e.Handled = true;
            }
        }

#endregion

        /// <summary>
        /// Parses a hex colour, including the #AARRGGBB form with alpha, into a frozen brush.
        /// </summary>
        private static Brush Cor(string hex)
        {
            return Congelar(new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(hex)));
        }

        /// <summary>
        /// Freezing makes the object immutable, which lets the static brushes and pens be shared by
        /// every instance.
        /// </summary>
        private static T Congelar<T>(T f) where T : Freezable
        {
            f.Freeze();
            return f;
        }
    }
}
