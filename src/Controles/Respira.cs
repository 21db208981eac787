using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Animation;

namespace TalneRel.Controles
{
    /// <summary>
    /// Efeito global de "respiração": todo elemento marcado com TalneRel.Controles.Respira.De/Ate
    /// tem a OPACIDADE animada em looping (vai e volta suavemente). Como é uma animação real
    /// aplicada à opacidade, ela vale para QUALQUER cor de fundo: no claro o elemento escurece de
    /// leve, no escuro clareia de leve.
    ///
    /// Custo controlado: a animação só roda quando o elemento está carregado E visível; ao sair
    /// de tela, ao ser recolhido ou ao desligar o efeito, ela é limpa (sem CPU/GPU em 2º plano).
    /// </summary>
    public static class Respira
    {
        /// <summary>
        /// Opacity where the animation starts. NaN by default means "not set", and the effect only
        /// runs once both De and Ate hold a number.
        /// </summary>
        public static readonly DependencyProperty DeProperty =
            DependencyProperty.RegisterAttached("De", typeof(double), typeof(Respira),
                new PropertyMetadata(double.NaN, Registrar));

        /// <summary>
        /// Opacity the animation reaches before it reverses back to De.
        /// </summary>
        public static readonly DependencyProperty AteProperty =
            DependencyProperty.RegisterAttached("Ate", typeof(double), typeof(Respira),
                new PropertyMetadata(double.NaN, Registrar));

        /// <summary>
        /// Length of one half of the cycle. With AutoReverse a full in-and-out pulse takes twice
        /// this, so 2.0 gives 4 seconds.
        /// </summary>
        public static readonly DependencyProperty SegundosProperty =
            DependencyProperty.RegisterAttached("Segundos", typeof(double), typeof(Respira),
                new PropertyMetadata(2.0, Registrar));

        /// <summary>Lista fraca dos elementos com efeito — sem impedir o GC desmontar telas.</summary>
        private static readonly List<WeakReference<FrameworkElement>> Elementos =
            new List<WeakReference<FrameworkElement>>();

        /// <summary>
        /// Marks an element whose events are already hooked, so later changes to De, Ate or
        /// Segundos do not add duplicate handlers.
        /// </summary>
        private static readonly DependencyProperty RegistradoProperty =
            DependencyProperty.RegisterAttached("Registrado", typeof(bool), typeof(Respira),
                new PropertyMetadata(false));

        private static bool _ligado = true;

        /// <summary>Liga/desliga o efeito de todos os elementos de uma vez.</summary>
        public static bool Ligado
        {
            get { return _ligado; }
            set
            {
                if (_ligado == value) return;
                _ligado = value;
                // Dead targets are dropped only here, so the list grows with each new element
                // until the effect is toggled.
                Elementos.RemoveAll(r => !r.TryGetTarget(out _)); // poda referências mortas
                foreach (WeakReference<FrameworkElement> r in Elementos)
                {
                    FrameworkElement el;
                    if (r.TryGetTarget(out el)) Atualizar(el);
                }
            }
        }

        public static double GetDe(DependencyObject d) { return (double)d.GetValue(DeProperty); }
        public static void SetDe(DependencyObject d, double v) { d.SetValue(DeProperty, v); }
        public static double GetAte(DependencyObject d) { return (double)d.GetValue(AteProperty); }
        public static void SetAte(DependencyObject d, double v) { d.SetValue(AteProperty, v); }
        public static double GetSegundos(DependencyObject d) { return (double)d.GetValue(SegundosProperty); }
        public static void SetSegundos(DependencyObject d, double v) { d.SetValue(SegundosProperty, v); }

        /// <summary>
        /// Runs on every change of De, Ate or Segundos. Setting De alone registers the element but
        /// animates nothing until Ate is also set.
        /// </summary>
        private static void Registrar(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement el = d as FrameworkElement;
            if (el == null) return;

            // Os eventos só são assinados UMA vez por elemento.
            if (!(bool)el.GetValue(RegistradoProperty))
            {
                el.SetValue(RegistradoProperty, true);
                Elementos.Add(new WeakReference<FrameworkElement>(el));
                el.Loaded += (s, a) => Atualizar(el);
                el.Unloaded += (s, a) => Atualizar(el);
                el.IsVisibleChanged += (s, a) => Atualizar(el);
            }
            // Restarts the animation so that a new value applies at once.
            Atualizar(el);
        }

        private static void Atualizar(FrameworkElement el)
        {
            double de = GetDe(el), ate = GetAte(el);
            // With either end unset, an animation already running is left in place rather than
            // cleared.
            if (double.IsNaN(de) || double.IsNaN(ate)) return;

            // Passing null removes the animation, and opacity falls back to its base value.
            if (!_ligado || !el.IsLoaded || !el.IsVisible)
            {
                // Nada animando enquanto o elemento não é visível — zero custo em 2º plano.
                el.BeginAnimation(UIElement.OpacityProperty, null);
                return;
            }

            var anim = new DoubleAnimation(de, ate, TimeSpan.FromSeconds(GetSegundos(el)))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            // limitada a 30 quadros por segundo — metade do trabalho de composição
            // num efeito contínuo que nunca para, e não se vê diferença num brilho sutil.
            Timeline.SetDesiredFrameRate(anim, 30);
            el.BeginAnimation(UIElement.OpacityProperty, anim); // passar algo substitui a ativa
        }
    }
}
