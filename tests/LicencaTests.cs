/*
 * Tests for Licenca.Ativar against a one-shot HttpListener on a free loopback port. The listener
 * records the route and the body sent, and replies with a fixed status and body. They check how
 * replies map to Ok, Erro and Mensagem, and whether the local licenca.txt is kept, deleted or
 * never written.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using TalneRel.Core;
using Xunit;

namespace TalneRel.Tests
{
    /// <summary>
    /// Licenca.Ativar contra um servidor de teste no endereço local. TALNEREL_SERVIDOR vale para o
    /// processo todo, por isso todos os testes que o mudam ficam nesta classe.
    /// </summary>
    public class LicencaTests
    {
        private const string Email = "ana@exemplo.com.br";
        private static readonly string Arquivo = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalneRel", "licenca.txt");

        /// <summary>
        /// These fields are filled by the listener task and read by the asserts after
        /// servidor.Wait().
        /// </summary>
        private string _rota, _pedido;

        /// <summary>
        /// Port 0 makes the system pick a free port, which is read back and released so that
        /// HttpListener can bind it.
        /// </summary>
        private static int PortaLivre()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int porta = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return porta;
        }

        /// <summary>Responde a um pedido com o status e o corpo dados e guarda a rota e o JSON pedidos.</summary>
        private Licenca.Resposta Ativar(int status, string corpo, string email = Email)
        {
            var endereco = "http://127.0.0.1:" + PortaLivre() + "/";
            using (var ouvinte = new HttpListener())
            {
                ouvinte.Prefixes.Add(endereco);
                ouvinte.Start();
                // The listener task serves exactly one request, so each Ativar call here must make
                // exactly one request.
                var servidor = Task.Run(() =>
                {
                    var c = ouvinte.GetContext();
                    _rota = c.Request.Url.AbsolutePath;
                    using (var r = new StreamReader(c.Request.InputStream)) _pedido = r.ReadToEnd();
                    var bytes = Encoding.UTF8.GetBytes(corpo);
                    c.Response.StatusCode = status;
                    c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    c.Response.Close();
                });
                // The variable is set just before the call, so Licenca targets this listener's
                // address.
                Environment.SetEnvironmentVariable("TALNEREL_SERVIDOR", endereco);
                var resposta = Licenca.Ativar(email, false);
                // Waiting ensures _rota and _pedido are written and the reply is sent before the
                // listener is disposed.
                servidor.Wait();
                return resposta;
            }
        }

        [Fact]
        public void RecusaVoltaComAMensagemDoServidorENadaEhGuardado()
        {
            // Clears any local license first, so the Ausente check below reflects only this call.
            Licenca.Esquecer();

            // The email is sent with spaces and capitals. The assert on the request body shows it
            // trimmed and lower-cased.
            var r = Ativar(403, "{\"ok\":false,\"erro\":\"sem_compra\",\"mensagem\":\"Compra não encontrada.\"}", " Ana@Exemplo.com.br ");

            Assert.Equal((false, "sem_compra", "Compra não encontrada."), (r.Ok, r.Erro, r.Mensagem));
            Assert.Equal("/ativar", _rota);
            Assert.Contains("\"email\":\"ana@exemplo.com.br\"", _pedido);
            Assert.Contains("\"app\":\"talnerel\"", _pedido);
            Assert.Equal(Licenca.Estado.Ausente, Licenca.EstadoLocal(Email, out _));
        }

        [Fact]
        public void OkSemLicencaAssinadaEhErroInternoENadaEhGuardado()
        {
            Licenca.Esquecer();

            // The server says ok, but Ativar still reports "interno", and the license file is not
            // created.
            var r = Ativar(200, "{\"ok\":true,\"licenca\":\"eyJ2IjoyfQ.YXNzaW5hdHVyYQ\"}");

            Assert.Equal((false, "interno"), (r.Ok, r.Erro));
            Assert.False(File.Exists(Arquivo));
        }

        [Fact]
        public void RevogadaApagaALicencaLocal()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Arquivo));
            // Seeds a local license so the test can see the "revogada" reply delete it.
            File.WriteAllLines(Arquivo, new[] { "licenca=abc.def", "visto=1" });

            var r = Ativar(403, "{\"ok\":false,\"erro\":\"revogada\",\"mensagem\":\"Licença revogada.\"}");

            Assert.Equal("revogada", r.Erro);
            Assert.False(File.Exists(Arquivo));
        }

        [Fact]
        public void FalhasDaConversaViramErrosParaATela()
        {
            // Nothing listens on this fresh port, so the connection fails and Ativar reports
            // "rede".
            Environment.SetEnvironmentVariable("TALNEREL_SERVIDOR", "http://127.0.0.1:" + PortaLivre());
            Assert.Equal("rede", Licenca.Ativar(Email, false).Erro);

            // A non-JSON error page is reported as "interno".
            Assert.Equal("interno", Ativar(502, "<html>Bad Gateway</html>").Erro);

            var semMensagem = Ativar(403, "{\"ok\":false,\"erro\":\"sem_compra\"}");
            // With no "mensagem" in the reply, the text is built from a fixed sentence with the
            // error code in parentheses.
            Assert.Equal("Não foi possível confirmar a licença (sem_compra).", semMensagem.Mensagem);
        }
    }
}
