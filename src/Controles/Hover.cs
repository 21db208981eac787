/*
 * Gives any FrameworkElement a mouse-over animation through attached properties. Setting Elevar,
 * Escala, Realce or Realce2 runs Registrar. On the first such change it stores a private
 * EstadoHover marker on the element and subscribes to MouseEnter and MouseLeave. Each enter or
 * leave calls Animar. Animar builds a scale-then-translate render transform the first time one is
 * needed, then animates it toward the configured lift and scale, or back to identity, and fades
 * the highlight elements to opacity 1 or 0. The static Desligado switch makes Animar return before
 * starting anything.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TalneRel.Controles
{
    /// <summary>
    /// Efeito de hover reutilizável da UI, aplicado por propriedades anexadas.
    /// Ao entrar com o mouse, o elemento sobe (Elevar) e cresce (Escala) em torno do
    /// seu centro, e os elementos de realce (Realce, Realce2) vão a Opacity 1; ao sair,
    /// tudo volta com animação.
    ///
    /// Realce e Realce2 são elementos que ficam transparentes por padrão e sobem
    /// em opacidade juntos durante o hover.
    /// </summary>
    public static class Hover
    {
        /// <summary>Quando verdadeiro, nenhum hover anima.</summary>
        public static bool Desligado { get; set; }

        /// <summary>
        /// Lift on hover, in device-independent pixels. Animar moves the element up by this amount
        /// (TranslateTransform.Y = -Elevar). The default 0 means no movement.
        /// </summary>
        public static readonly DependencyProperty ElevarProperty =
            DependencyProperty.RegisterAttached(
                "Elevar",
                typeof(double),
                typeof(Hover),
                new PropertyMetadata(0.0, Registrar));

        /// <summary>
        /// Growth factor applied to both ScaleX and ScaleY around the element's centre. The default
        /// 1.0 means no growth.
        /// </summary>
        public static readonly DependencyProperty EscalaProperty =
            DependencyProperty.RegisterAttached(
                "Escala",
                typeof(double),
                typeof(Hover),
                new PropertyMetadata(1.0, Registrar));

        /// <summary>
        /// Element whose Opacity goes to 1 on enter and to 0 on leave. Hover never sets its
        /// starting opacity, so it shows whatever it was given until the first hover.
        /// </summary>
        public static readonly DependencyProperty RealceProperty =
            DependencyProperty.RegisterAttached(
                "Realce",
                typeof(UIElement),
                typeof(Hover),
                new PropertyMetadata(null, Registrar));

        public static readonly DependencyProperty Realce2Property =
            DependencyProperty.RegisterAttached(
                "Realce2",
                typeof(UIElement),
                typeof(Hover),
                new PropertyMetadata(null, Registrar));

        /// <summary>
        /// Per-element marker. A non-null value means the mouse handlers are already attached, so
        /// setting several of the properties on one element subscribes only once.
        /// </summary>
        private static readonly DependencyProperty EstadoProperty =
            DependencyProperty.RegisterAttached(
                "Estado",
                typeof(EstadoHover),
                typeof(Hover),
                new PropertyMetadata(null));

        /// <summary>
        /// Holds the transforms created by Animar. Both stay null until the first animation with a
        /// non-identity lift or scale.
        /// </summary>
        private sealed class EstadoHover
        {
            public TranslateTransform Translacao;
            public ScaleTransform Escala;
        }

        public static UIElement GetRealce2(DependencyObject d)       { return (UIElement)d.GetValue(Realce2Property); }
        public static void     SetRealce2(DependencyObject d, UIElement v) { d.SetValue(Realce2Property, v); }

        public static double GetElevar(DependencyObject d)           { return (double)d.GetValue(ElevarProperty); }
        public static void   SetElevar(DependencyObject d, double v) { d.SetValue(ElevarProperty, v); }

        public static double GetEscala(DependencyObject d)           { return (double)d.GetValue(EscalaProperty); }
        public static void   SetEscala(DependencyObject d, double v) { d.SetValue(EscalaProperty, v); }

        public static UIElement GetRealce(DependencyObject d)        { return (UIElement)d.GetValue(RealceProperty); }
        public static void      SetRealce(DependencyObject d, UIElement v) { d.SetValue(RealceProperty, v); }

        /// <summary>
        /// Runs on every change of any of the four public properties, but only the first call per
        /// element does anything. Targets that are not FrameworkElement are ignored, so the
        /// properties have no effect on them.
        /// </summary>
        private static void Registrar(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var fe = d as FrameworkElement;
            if (fe == null) { return; }
            if (fe.GetValue(EstadoProperty) != null) { return; }

            fe.SetValue(EstadoProperty, new EstadoHover());
            fe.MouseEnter += AoEntrar;
            fe.MouseLeave += AoSair;
        }

        private static void AoEntrar(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Animar((FrameworkElement)sender, true);
        }

        private static void AoSair(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Animar((FrameworkElement)sender, false);
        }

        /// <summary>
        /// Public so code can trigger the effect directly. It does nothing for an element that was
        /// never registered, or while Desligado is true.
        /// </summary>
        public static void Animar(FrameworkElement el, bool entrar)
        {
            var est = (EstadoHover)el.GetValue(EstadoProperty);
            if (est == null || Desligado) { return; }

            // Entering (170 ms) is quicker than leaving (260 ms). Both use the same ease-out cubic
            // curve.
            TimeSpan duracao = TimeSpan.FromMilliseconds(entrar ? 170.0 : 260.0);
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

            double elev = GetElevar(el);
            double escala = GetEscala(el);
            // The tolerance absorbs floating-point noise: Elevar 0 with Escala 1.00005 counts as
            // no change. An element that only uses Realce therefore never has its RenderTransform
            // replaced.
            bool mudaTransform = elev != 0.0 || Math.Abs(escala - 1.0) > 0.0001;

            if (mudaTransform)
            {
                // Created once and reused on later hovers. It overwrites whatever RenderTransform
                // the element already had. Origin 0.5,0.5 keeps the growth centred.
                if (est.Translacao == null)
                {
                    // Escala + translação num TransformGroup próprio, centrado no elemento.
                    est.Translacao = new TranslateTransform();
                    est.Escala = new ScaleTransform();
                    var grupo = new TransformGroup();
                    // Scale is added before translation, so the lift is applied after scaling and
                    // is not multiplied by Escala.
                    grupo.Children.Add(est.Escala);
                    grupo.Children.Add(est.Translacao);
                    el.RenderTransform = grupo;
                    el.RenderTransformOrigin = new Point(0.5, 0.5);
                }

                // No From value is given, so each animation starts from the current animated
                // value, and leaving mid-way reverses smoothly. The same DoubleAnimation drives
                // ScaleX and ScaleY so they stay in step.
                var up = new DoubleAnimation(entrar ? -elev : 0, duracao) { EasingFunction = ease };
                var sc = new DoubleAnimation(entrar ? escala : 1, duracao) { EasingFunction = ease };
                est.Translacao.BeginAnimation(TranslateTransform.YProperty, up);
                est.Escala.BeginAnimation(ScaleTransform.ScaleXProperty, sc);
                est.Escala.BeginAnimation(ScaleTransform.ScaleYProperty, sc);
            }

            // Both highlight slots are treated the same. An unset slot is skipped.
            foreach (UIElement alvo in new[] { GetRealce(el), GetRealce2(el) })
            {
                if (alvo == null) { continue; }
                var op = new DoubleAnimation(entrar ? 1.0 : 0.0, duracao) { EasingFunction = ease };
                alvo.BeginAnimation(UIElement.OpacityProperty, op);
            }
        }
    }
}
