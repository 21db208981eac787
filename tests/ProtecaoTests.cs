using TalneRel.Core;
using Xunit;

namespace TalneRel.Tests
{
    public class ProtecaoTests
    {
        [Fact]
        public void PastaDoWindowsNaRaizEhProtegida()
        {
            var raiz = new NoPasta { Nome = "C:\\" };
            var windows = new NoPasta { Nome = "Windows", Pai = raiz };
            raiz.Filhos.Add(windows);

            Assert.Equal("Pasta do Windows", Protecao.Motivo(windows));
        }
    }
}
