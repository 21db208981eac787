/*
 * Tests for Conta: email validation and the account file in the user's ApplicationData\TalneRel
 * folder. Tests write that real file directly and remove it through Conta.Esquecer.
 */
using System;
using System.IO;
using TalneRel.Core;
using Xunit;

namespace TalneRel.Tests
{
    public class ContaTests
    {
        private static readonly string Arquivo = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalneRel", "conta.txt");

        /// <summary>
        /// Overwrites the account file with the given lines and loads it through
        /// Conta.Carregar(true).
        /// </summary>
        private static Conta Ler(params string[] linhas)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Arquivo));
            File.WriteAllLines(Arquivo, linhas);
            return Conta.Carregar(true);
        }

        [Fact]
        public void ValidarPedeOEmailDaCompra()
        {
            Assert.Equal("Digite o e-mail que você usou na compra.", Conta.Validar(""));
            Assert.Equal("Digite o e-mail que você usou na compra.", Conta.Validar("ana@exemplo"));
            Assert.Null(Conta.Validar(" ana@exemplo.com.br "));
        }

        [Fact]
        public void ArquivoDaContaSoValeComEmailValido()
        {
            // The asserts show the saved email trimmed and lower-cased. Carregar(false) returns
            // null even though the file exists.
            Conta.Criar(" Ana@Exemplo.com.br ", null).Salvar();
            var salva = Conta.Carregar(true);
            Assert.Equal("ana@exemplo.com.br", salva.Email);
            Assert.Null(Conta.Carregar(false));

            // An invalid email makes the whole file unreadable, so Carregar returns null.
            Assert.Null(Ler("email=ana@", "apelido=Ana"));

            // A "desde" value that is not a date does not reject the file. Desde falls back to the
            // current time.
            var semData = Ler("email=ana@exemplo.com.br", "desde=ontem");
            Assert.InRange(semData.Desde, DateTime.Now.AddMinutes(-1), DateTime.Now);

            Conta.Esquecer();
            Assert.Null(Conta.Carregar(true));
        }
    }
}
