using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalneRel;
using TalneRel.Controles;
using TalneRel.Core;

namespace TalneRel.Paginas
{
    // A página do mapa: o quadrado do disco, a trilha da pasta aberta e a
    // lista com a barrinha de cada linha.
    public partial class PaginaExplorar : UserControl
    {
        public PaginaExplorar()
        {
            InitializeComponent();
            // The map raises events only; all navigation is done by the model.
            Mapa.AbrirPasta += p => Vm.AbrirPasta(p);
            Mapa.MostrarNoExplorer += AppModelo.AbrirNoExplorer;
            Mapa.Subir += () => Vm.Subir();
            // O botão lateral do mouse (no polegar) sobe uma pasta.
            MouseUp += (s, e) =>
            {
                if (e.ChangedButton == MouseButton.XButton1) { Vm.Subir(); e.Handled = true; }
            };
        }

        AppModelo Vm { get { return (AppModelo)DataContext; } }

        // === ações ===
        private void Disco_Click(object sender, RoutedEventArgs e)
        {
            // Choosing a disk switches the map and list to that disk's tree.
            Vm.DiscoExplorado = (DiscoModelo)((FrameworkElement)sender).DataContext;
        }

        private void Mapa_Click(object sender, RoutedEventArgs e) { Vm.ModoMapa = true; }
        private void Lista_Click(object sender, RoutedEventArgs e) { Vm.ModoMapa = false; }
        private void Subir_Click(object sender, RoutedEventArgs e) { Vm.Subir(); }
        private void IrDiscos_Click(object sender, RoutedEventArgs e) { Vm.Pagina = Pagina.Discos; }

        private void Passo_Click(object sender, RoutedEventArgs e)
        {
            Vm.AbrirPasta(((PassoTrilha)((FrameworkElement)sender).DataContext).Pasta);
        }

        // Um clique seleciona a linha.
        private void Linha_Click(object sender, RoutedEventArgs e)
        {
            Vm.Selecionado = ((LinhaItem)((FrameworkElement)sender).DataContext).No;
        }

        // Duplo clique entra na pasta ou abre o arquivo no Explorer.
        private void Linha_DuploClique(object sender, MouseButtonEventArgs e)
        {
            var no = ((LinhaItem)((FrameworkElement)sender).DataContext).No;
            var pasta = no as NoPasta;
            if (pasta != null) { Vm.AbrirPasta(pasta); return; }
            AppModelo.AbrirNoExplorer(no);
        }

        private void Explorer_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens until a line has been selected.
            if (Vm.Selecionado != null) AppModelo.AbrirNoExplorer(Vm.Selecionado);
        }

        private void Lixeira_Click(object sender, RoutedEventArgs e)
        {
            Vm.PedirLixeira(Vm.Selecionado);
        }

        private void Entrar_Click(object sender, RoutedEventArgs e)
        {
            // For a file the cast yields null. The button is only visible when the selection is a
            // folder.
            Vm.AbrirPasta(Vm.Selecionado as NoPasta);
        }
    }
}
