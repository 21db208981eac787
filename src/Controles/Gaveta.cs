/*
 * Sizes a side panel whose Width follows Abertura, a 0-to-1 value, between LarguraFechada and
 * LarguraAberta. Pointer entry and exit animate Abertura, and each change recomputes the width.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace TalneRel.Controles
{
    /// Barra de ícones que se expande quando o ponteiro chega.
    public sealed class Gaveta : Border
    {
        public static readonly DependencyProperty AberturaProperty = DependencyProperty.Register(
            nameof(Abertura), typeof(double), typeof(Gaveta), new PropertyMetadata(0d, (d, _) => ((Gaveta)d).Ajustar()));

        public double LarguraFechada { get; set; } = 68;
        public double LarguraAberta { get; set; } = 252;

        public double Abertura { get => (double)GetValue(AberturaProperty); set => SetValue(AberturaProperty, value); }

        /// <summary>
        /// The change callback runs only when the value changes, so this call applies the closed
        /// width for the default of 0.
        /// </summary>
        protected override void OnInitialized(EventArgs e) { base.OnInitialized(e); Ajustar(); }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            // A pointer that leaves within the 90 ms delay starts the closing animation, which
            // replaces this one before the panel begins to open.
            Animar(1d, TimeSpan.FromMilliseconds(90), TimeSpan.FromMilliseconds(220));
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            Animar(0d, TimeSpan.Zero, TimeSpan.FromMilliseconds(180));
        }

        public void Fechar() => Animar(0d, TimeSpan.Zero, TimeSpan.FromMilliseconds(180));

        public void Definir(double abertura)
        {
            // The animation must be removed first, because an animated value overrides the local
            // value set next.
            BeginAnimation(AberturaProperty, null);
            Abertura = abertura;
        }

        private void Animar(double alvo, TimeSpan atraso, TimeSpan duracao) =>
            BeginAnimation(AberturaProperty, new DoubleAnimation(alvo, duracao)
            {
                BeginTime = atraso,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            });

        /// <summary>
        /// With the defaults, Abertura 0.5 gives 68 + 184 × 0.5 = 160.
        /// </summary>
        private void Ajustar() => Width = LarguraFechada + (LarguraAberta - LarguraFechada) * Abertura;
    }
}
