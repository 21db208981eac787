/*
 * Handles the login screen: clicking Entrar and pressing Enter in a field both call Entrar on the
 * view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalneRel.Core;

namespace TalneRel.Paginas
{
    public partial class TelaLogin : UserControl
    {
        public TelaLogin()
        {
            InitializeComponent();
            Versao.Text = Produto.Nome + " · versão " + Produto.Versao;
            IsVisibleChanged += delegate(object s, DependencyPropertyChangedEventArgs e)
            {
                // Focus is queued through the dispatcher so it runs after the visibility change
                // has finished.
                if (IsVisible) Dispatcher.BeginInvoke((System.Action)delegate { CampoEmail.Focus(); });
            };
        }

        private AppModelo Vm { get { return (AppModelo)DataContext; } }

        private void Entrar_Click(object sender, RoutedEventArgs e)
        {
            Vm.Entrar();
        }

        private void Campo_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) Vm.Entrar();
        }
    }
}
