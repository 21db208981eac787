/*
 * Code-behind for the disks page. It toggles a disk card, starts or cancels the analysis, and
 * switches to the map page, all through the AppModelo in DataContext.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TalneRel;

namespace TalneRel.Paginas
{
    // Os discos do computador: cada um com o seu espaço e o botão de analisar.
    public partial class PaginaDiscos : UserControl
    {
        public PaginaDiscos()
        {
            InitializeComponent();
        }

        AppModelo Vm { get { return (AppModelo)DataContext; } }

        private void Disco_Click(object sender, RoutedEventArgs e)
        {
            Vm.AlternarDisco((DiscoModelo)((FrameworkElement)sender).DataContext);
        }

        /// <summary>
        /// The handler stays async void as the event signature requires. Awaiting keeps the UI
        /// thread free while the analysis runs, so the cancel button can still be clicked.
        /// </summary>
        private async void Analisar_Click(object sender, RoutedEventArgs e)
        {
            await Vm.Analisar();
        }

        private void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            Vm.CancelarAnalise();
        }

        private void VerMapa_Click(object sender, RoutedEventArgs e)
        {
            Vm.Pagina = Pagina.Explorar;
        }
    }
}
