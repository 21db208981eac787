/*
 * Starts the application either as a license self-test or with the main window, and sends
 * unhandled UI-thread exceptions to a log file. The exception handler is subscribed before
 * anything else runs in startup. When "--teste-licenca" is followed by a file path and an email,
 * the license is activated, checked again and its local state recorded in that file, and then the
 * process shuts down without opening any window.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace TalneRel
{
    public partial class App : System.Windows.Application
    {
        public static readonly string ArquivoErros =
            Path.Combine(Path.GetTempPath(), "TalneRel-erros.log");

        protected override void OnStartup(StartupEventArgs e)
        {
            DispatcherUnhandledException += AoFalhar;
            base.OnStartup(e);

            int i = Array.FindIndex(e.Args,
                x => x.Equals("--teste-licenca", StringComparison.OrdinalIgnoreCase));
            // Both values must follow the flag. With the args "--teste-licenca out.txt a@b", i is
            // 0 and 2 < 3 passes; with only the path given, startup falls through to the main
            // window.
            if (i >= 0 && i + 2 < e.Args.Length)
            {
                TestarLicenca(e.Args[i + 1], e.Args[i + 2]);
                return;
            }

            new MainWindow().Show();
        }

        // Exercita a licença e grava o que aconteceu: ativar, conferir de novo
        // e ler o estado local. Só roda por pedido explícito; o processo encerra sozinho.
        private void TestarLicenca(string arquivo, string email)
        {
            var l = new System.Collections.Generic.List<string>();
            l.Add("servidor: " + Core.Licenca.Servidor);
            l.Add("maquina: " + Core.Licenca.Maquina);

            DateTime quando;
            l.Add("antes: " + Core.Licenca.EstadoLocal(email, out quando));

            var r = Core.Licenca.Ativar(email, false);
            l.Add("ativar: " + (r.Ok ? "ok" : r.Erro + " | " + r.Mensagem));

            var e = Core.Licenca.EstadoLocal(email, out quando);
            // The out date is only written here, after activation, in round-trip format.
            l.Add("depois: " + e + " (emitida " + quando.ToString("o") + ")");

            var r2 = Core.Licenca.Conferir(email);
            l.Add("conferir: " + (r2.Ok ? "ok" : r2.Erro + " | " + r2.Mensagem));
            l.Add("estado final: " + Core.Licenca.EstadoLocal(email, out quando));

            System.IO.File.WriteAllLines(arquivo, l);
            Shutdown();
        }

        private static void AoFalhar(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                // Each failure is appended with a timestamp and a blank line after it. The empty
                // catch keeps a logging error from hiding the original one.
                File.AppendAllText(ArquivoErros,
                    DateTime.Now.ToString("s") + Environment.NewLine +
                    e.Exception + Environment.NewLine + Environment.NewLine);
            }
            catch { }

            // No modo de captura nenhuma mensagem é mostrada.
            bool modoCaptura = Environment.GetCommandLineArgs()
                .Any(a => a.Equals("--captura", StringComparison.OrdinalIgnoreCase));
            if (!modoCaptura)
                System.Windows.MessageBox.Show(
                    "Ocorreu um erro inesperado:\n\n" + e.Exception.Message,
                    "TalneRel", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception as handled keeps the application running after the error
            // instead of terminating.
            e.Handled = true;
        }
    }
}
