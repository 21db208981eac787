/*
 * Code-behind for the old-items page. Each handler reads the clicked element's DataContext as a
 * Chip or LinhaItem and passes it to the AppModelo held in the page's own DataContext. Filtering
 * goes through the chip group, and viewing on the map, opening in Explorer and sending to the
 * recycle bin are delegated to the model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TalneRel;

namespace TalneRel.Paginas
{
    // Os antigos: as pastas e os arquivos que você não mexe há muito tempo.
    public partial class PaginaAntigos : UserControl
    {
        public PaginaAntigos()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Assumes the page's DataContext has been set to an AppModelo before any handler runs.
        /// </summary>
        AppModelo Vm { get { return (AppModelo)DataContext; } }

        private void Chip_Click(object sender, RoutedEventArgs e)
        {
            var chip = (Chip)((FrameworkElement)sender).DataContext;
            chip.Grupo.Escolher(chip);
            // Voltar para o começo quando o usuário troca o filtro.
            var lista = VisualTreeHelper.GetChildrenCount(Lista) > 0
                      ? VisualTreeHelper.GetChild(Lista, 0) as ScrollViewer : null;
            // The first visual child is a ScrollViewer only once the list's template has been
            // applied; otherwise the scroll reset is skipped.
            if (lista != null) lista.ScrollToTop();
        }

        private void VerNoMapa_Click(object sender, RoutedEventArgs e)
        {
            Vm.MostrarNoMapa(((LinhaItem)((FrameworkElement)sender).DataContext).No);
        }

        private void Explorer_Click(object sender, RoutedEventArgs e)
        {
            AppModelo.AbrirNoExplorer(((LinhaItem)((FrameworkElement)sender).DataContext).No);
        }

        private void Lixeira_Click(object sender, RoutedEventArgs e)
        {
            Vm.PedirLixeira(((LinhaItem)((FrameworkElement)sender).DataContext).No);
        }

        private void IrDiscos_Click(object sender, RoutedEventArgs e)
        {
            Vm.Pagina = Pagina.Discos;
        }
    }
}
