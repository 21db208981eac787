/*
 * Defines the attached string property Icone, which defaults to empty, and the Get/Set pair that
 * XAML uses for Campo.Icone on any element.
 */
using System.Windows;

namespace TalneRel.Controles
{
    /// Glifo de ícone associado a um campo.
    public static class Campo
    {
        public static readonly DependencyProperty IconeProperty = DependencyProperty.RegisterAttached(
            "Icone", typeof(string), typeof(Campo), new PropertyMetadata(""));

        public static string GetIcone(DependencyObject o) => (string)o.GetValue(IconeProperty);
        public static void SetIcone(DependencyObject o, string valor) => o.SetValue(IconeProperty, valor);
    }
}
