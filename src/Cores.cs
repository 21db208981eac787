using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using TalneRel.Core;

namespace TalneRel
{
    // Pincéis compartilhados — Freeze() deixa de criar um objeto por célula.
    internal static class Cores
    {
        public static readonly System.Windows.Media.Brush Acento = Criar("#00E5A0");
        public static readonly System.Windows.Media.Brush Acento2 = Criar("#00B8FF");
        public static readonly System.Windows.Media.Brush Alerta = Criar("#FFB020");
        public static readonly System.Windows.Media.Brush Perigo = Criar("#FF4D6A");
        public static readonly System.Windows.Media.Brush Suave = Criar("#8793AB");
        public static readonly System.Windows.Media.Brush Texto = Criar("#E8ECF4");
        public static readonly System.Windows.Media.Brush Pasta = Criar("#8FA3C7");
        public static readonly System.Windows.Media.Brush GradienteUso = Gradiente("#00E5A0", "#00B8FF");
        public static readonly System.Windows.Media.Brush GradienteCheio = Gradiente("#FFB020", "#FF4D6A");

        // Um pincel por categoria, criado uma vez. Legenda, listas e o mapa pegam
        // o MESMO objeto: o tipo tem uma cor só no aplicativo inteiro.
        private static readonly Dictionary<Categoria, System.Windows.Media.Brush> PorTipo =
            Categorias.Todas.ToDictionary(c => c, c => Congelar(new SolidColorBrush(Categorias.Cor(c))));
        public static System.Windows.Media.Brush DoTipo(Categoria c) => PorTipo[c];

        public static System.Windows.Media.Brush Criar(string hex)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            return Congelar(b);
        }

        private static System.Windows.Media.Brush Gradiente(string de, string ate)
        {
            var b = new LinearGradientBrush(
                (Color)ColorConverter.ConvertFromString(de),
                (Color)ColorConverter.ConvertFromString(ate), 0.0);
            return Congelar(b);
        }

        private static System.Windows.Media.Brush Congelar(System.Windows.Media.Brush b)
        {
            // A frozen brush is read-only, so it can be shared by every element and used from any
            // thread.
            b.Freeze();
            return b;
        }
    }
}
