/*
 * Draws a circular progress ring with a centred label and an optional caption. Setting Valor, a
 * percentage, animates the private Exibido property toward it. Exibido affects rendering, so each
 * animation tick re-runs OnRender, which turns the value into an arc drawn over a full track. The
 * frozen static brushes and the typeface are shared by every instance.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TalneRel.Controles
{
    /// Anel de progresso com o número no meio.
    public sealed class Anel : FrameworkElement
    {
        /// <summary>
        /// A new Valor during a running animation replaces that animation, which then starts from
        /// the value currently shown, so the ring continues from where it is.
        /// </summary>
        public static readonly DependencyProperty ValorProperty = DependencyProperty.Register(
            nameof(Valor), typeof(double), typeof(Anel), new PropertyMetadata(0.0, (d, e) =>
            {
                ((Anel)d).BeginAnimation(ExibidoProperty, new DoubleAnimation(
                    (double)e.NewValue, TimeSpan.FromMilliseconds(900))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }));

        private static readonly DependencyProperty ExibidoProperty = DependencyProperty.Register(
            "Exibido", typeof(double), typeof(Anel), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty TextoProperty = DependencyProperty.Register(
            nameof(Texto), typeof(string), typeof(Anel), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty LegendaProperty = DependencyProperty.Register(
            nameof(Legenda), typeof(string), typeof(Anel), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty PreenchimentoProperty = DependencyProperty.Register(
            nameof(Preenchimento), typeof(Brush), typeof(Anel), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        private static readonly Typeface Fonte = new(new FontFamily("Bahnschrift, Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        private static readonly Brush Trilha = Congelado("#1B212E");
        private static readonly Brush Claro = Congelado("#F2F5FA");
        private static readonly Brush Cinza = Congelado("#8793AB");

        public double Valor { get => (double)GetValue(ValorProperty); set => SetValue(ValorProperty, value); }
        public string Texto { get => (string)GetValue(TextoProperty); set => SetValue(TextoProperty, value); }
        public string Legenda { get => (string)GetValue(LegendaProperty); set => SetValue(LegendaProperty, value); }
        public Brush Preenchimento { get => (Brush)GetValue(PreenchimentoProperty); set => SetValue(PreenchimentoProperty, value); }

        protected override void OnRender(DrawingContext dc)
        {
            var lado = Math.Min(ActualWidth, ActualHeight);
            if (lado <= 0) return;

            // The radius reaches the middle of the stroke, so the stroke's outer edge touches the
            // square: lado 200 gives traco 17 and raio 91.5, and 91.5 + 8.5 = 100.
            var traco = lado * 0.085;
            var raio = (lado - traco) / 2;
            var centro = new Point(ActualWidth / 2, ActualHeight / 2);

            dc.DrawEllipse(null, new Pen(Trilha, traco), centro, raio, raio);

            // The fraction is capped just under 1 because an arc that ends on its own start point
            // draws nothing, which would blank a full ring. Below 0.2% no arc is drawn and only
            // the track shows.
            var fracao = Math.Max(0, Math.Min(0.9999, (double)GetValue(ExibidoProperty) / 100));
            if (fracao > 0.002)
            {
                // The angle runs clockwise from 12 o'clock. At 75, fracao 0.75 gives 1.5π, with
                // sin -1 and cos 0, so ponta sits left of the centre; past half a turn the large
                // arc is needed.
                var ang = fracao * 2 * Math.PI;
                var ponta = new Point(centro.X + raio * Math.Sin(ang), centro.Y - raio * Math.Cos(ang));

                var arco = new PathFigure { StartPoint = new Point(centro.X, centro.Y - raio) };
                arco.Segments.Add(new ArcSegment(ponta, new Size(raio, raio), 0, fracao > 0.5,
                    SweepDirection.Clockwise, isStroked: true));

                var geometria = new PathGeometry();
                geometria.Figures.Add(arco);

                var caneta = new Pen(Preenchimento ?? Claro, traco) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                dc.DrawGeometry(null, caneta, geometria);
            }

            var ppem = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var grande = new FormattedText(Texto ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Fonte, lado * 0.20, Claro, ppem);
            var temLegenda = !string.IsNullOrEmpty(Legenda);
            // With a caption, the main text moves up by 5% of the side, and the caption starts 1%
            // of the side above the main text's bottom edge.
            var topo = centro.Y - grande.Height / 2 - (temLegenda ? lado * 0.05 : 0);
            dc.DrawText(grande, new Point(centro.X - grande.Width / 2, topo));

            if (temLegenda)
            {
                var pequeno = new FormattedText(Legenda, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Fonte, Math.Max(10, lado * 0.06), Cinza, ppem);
                dc.DrawText(pequeno, new Point(centro.X - pequeno.Width / 2, topo + grande.Height - lado * 0.01));
            }
        }

        /// <summary>
        /// Freezing lets the static brushes be shared by every ring without change tracking.
        /// </summary>
        private static Brush Congelado(string hex)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }
    }
}
