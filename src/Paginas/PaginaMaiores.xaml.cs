/*
 * Handles the largest-files page. Each row button reads the LinhaItem in its DataContext and hands
 * that item's node to the AppModelo view model or to AbrirNoExplorer. Chips switch the filter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TalneRel.Paginas
{
    public partial class PaginaMaiores : UserControl
    {
        public PaginaMaiores()
        {
            InitializeComponent();
        }

        private AppModelo Vm { get { return (AppModelo)DataContext; } }

        private void Chip_Click(object sender, RoutedEventArgs e)
        {
            var chip = (Chip)((FrameworkElement)sender).DataContext;
            chip.Grupo.Escolher(chip);
            // The list's scroller is taken as its first visual child; before the template is
            // applied there is none, and the scroll is skipped.
            var host = VisualTreeHelper.GetChildrenCount(Lista) > 0 ? VisualTreeHelper.GetChild(Lista, 0) as ScrollViewer : null;
            if (host != null)
                host.ScrollToTop();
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
