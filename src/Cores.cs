using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using TalneRel.Core;

namespace TalneRel
{
    // Pincéis compartilhados — Freeze() deixa de criar um objeto por célula.
    internal static class Cores
    {
        public static readonly Brush Acento = Criar("#00E5A0");
        public static readonly Brush Acento2 = Criar("#00B8FF");
        public static readonly Brush Alerta = Criar("#FFB020");
        public static readonly Brush Perigo = Criar("#FF4D6A");
        public static readonly Brush Suave = Criar("#8793AB");
        public static readonly Brush Texto = Criar("#E8ECF4");
        public static readonly Brush Pasta = Criar("#8FA3C7");
        public static readonly Brush GradienteUso = Gradiente("#00E5A0", "#00B8FF");
        public static readonly Brush GradienteCheio = Gradiente("#FFB020", "#FF4D6A");

        // Um pincel por categoria, criado uma vez. Legenda, listas e o mapa pegam
        // o MESMO objeto: o tipo tem uma cor só no aplicativo inteiro.
        private static readonly Dictionary<Categoria, Brush> PorTipo =
            Categorias.Todas.ToDictionary(c => c, c => Congelar(new SolidColorBrush(Categorias.Cor(c))));
        public static Brush DoTipo(Categoria c) => PorTipo[c];

        public static Brush Criar(string hex)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            return Congelar(b);
        }

        private static Brush Gradiente(string de, string ate)
        {
            var b = new LinearGradientBrush(
                (Color)ColorConverter.ConvertFromString(de),
                (Color)ColorConverter.ConvertFromString(ate), 0.0);
            return Congelar(b);
        }

        private static Brush Congelar(Brush b)
        {
            // A frozen brush is read-only, so it can be shared by every element and used from any
            // thread.
            b.Freeze();
            return b;
        }
    }
}
