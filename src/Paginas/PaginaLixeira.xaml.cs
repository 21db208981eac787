/*
 * Code-behind for the recycle-bin page. Chips filter the list and scroll it back to the top. The
 * other buttons reload the bin, request emptying it, or restore the clicked row through the
 * AppModelo in DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TalneRel;

namespace TalneRel.Paginas
{
    // A página da lixeira: o que foi apagado, com restaurar e esvaziar.
    public partial class PaginaLixeira : UserControl
    {
        public PaginaLixeira()
        {
            InitializeComponent();
        }

        AppModelo Vm { get { return (AppModelo)DataContext; } }

        private void Chip_Click(object sender, RoutedEventArgs e)
        {
            var chip = (Chip)((FrameworkElement)sender).DataContext;
            chip.Grupo.Escolher(chip);
            var lista = VisualTreeHelper.GetChildrenCount(Lista) > 0
                      ? VisualTreeHelper.GetChild(Lista, 0) as ScrollViewer : null;
            // After a filter change, the list returns to the top when its template has produced a
            // ScrollViewer as its first child.
            if (lista != null) lista.ScrollToTop();
        }

        private async void Atualizar_Click(object sender, RoutedEventArgs e)
        {
            await Vm.CarregarLixeira();
        }

        private void Esvaziar_Click(object sender, RoutedEventArgs e)
        {
            Vm.PedirEsvaziar();
        }

        private void Restaurar_Click(object sender, RoutedEventArgs e)
        {
            // The whole row is passed, not just its ItemLixeira, so the model receives the
            // displayed entry as it is.
            Vm.Restaurar((LinhaLixeira)((FrameworkElement)sender).DataContext);
        }
    }
}
