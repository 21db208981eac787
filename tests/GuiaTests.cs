/*
 * Checks that the guide PDF is embedded in the core assembly under the resource name
 * AppModelo.AbrirGuia uses, and that it starts with a PDF header.
 */
using TalneRel.Core;
using Xunit;

namespace TalneRel.Tests
{
    public class GuiaTests
    {
        [Fact]
        public void GuiaEmPdfVemDentroDoPrograma()
        {
            // O mesmo nome que AppModelo.AbrirGuia pede ao assembly.
            using (var fonte = typeof(Analise).Assembly.GetManifestResourceStream("Guia-Limpeza-PC.pdf"))
            {
                Assert.NotNull(fonte);
                var inicio = new byte[5];
                // ReadExactly throws if the resource holds fewer than five bytes.
                fonte.ReadExactly(inicio, 0, 5);
                Assert.Equal("%PDF-", System.Text.Encoding.ASCII.GetString(inicio));
            }
        }
    }
}
