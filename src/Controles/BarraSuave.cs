/*
 * Draws a horizontal pill-shaped progress bar. Valor, read as 0 to 100, is animated over 550 ms
 * into the private Exibido property, and each animated change redraws the track and the filled
 * part in OnRender.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TalneRel.Controles
{
    /// Barra horizontal que desenha a fração pela geometria, não pelo tamanho do
    /// controle.
    public sealed class BarraSuave : FrameworkElement
    {
        public static readonly DependencyProperty ValorProperty = DependencyProperty.Register(
            nameof(Valor), typeof(double), typeof(BarraSuave), new PropertyMetadata(0.0, AoMudarValor));

        private static readonly DependencyProperty ExibidoProperty = DependencyProperty.Register(
            "Exibido", typeof(double), typeof(BarraSuave), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty PreenchimentoProperty = DependencyProperty.Register(
            nameof(Preenchimento), typeof(Brush), typeof(BarraSuave), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty TrilhaProperty = DependencyProperty.Register(
            nameof(Trilha), typeof(Brush), typeof(BarraSuave), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// BeginAnimation without a From value starts from the bar's current animated value, so a
        /// new Valor that arrives mid-animation continues smoothly.
        /// </summary>
        private static void AoMudarValor(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            ((BarraSuave)d).BeginAnimation(ExibidoProperty, new DoubleAnimation(
                (double)e.NewValue, TimeSpan.FromMilliseconds(550))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });

        public double Valor { get => (double)GetValue(ValorProperty); set => SetValue(ValorProperty, value); }
        public Brush Preenchimento { get => (Brush)GetValue(PreenchimentoProperty); set => SetValue(PreenchimentoProperty, value); }
        public Brush Trilha { get => (Brush)GetValue(TrilhaProperty); set => SetValue(TrilhaProperty, value); }

        protected override void OnRender(DrawingContext dc)
        {
            var largura = ActualWidth;
            var altura = ActualHeight;
            if (largura <= 0 || altura <= 0) return;

            // A corner radius of half the height makes both ends round. A null Trilha brush leaves
            // the track unfilled.
            var cantos = altura / 2;
            dc.DrawRoundedRectangle(Trilha, null, new Rect(0, 0, largura, altura), cantos, cantos);

            // Example: width 300 and Exibido 40 give 120 pixels. A fill under half a pixel is
            // skipped entirely.
            var pixels = largura * Math.Max(0, Math.Min(100, (double)GetValue(ExibidoProperty))) / 100;
            if (pixels <= 0.5) return;

            // The fill is never narrower than the height, so its rounded ends stay full
            // half-circles: with height 8, a 2% fill of 6 pixels is drawn 8 wide.
            pixels = Math.Max(altura, pixels);
            dc.DrawRoundedRectangle(Preenchimento, null, new Rect(0, 0, pixels, altura), cantos, cantos);
        }
    }
}
