/*
 * Tests for GrupoChips, a single-choice group. The first item starts active, Escolher raises Mudou
 * only when the choice changes, and Marcar selects by value without raising it.
 */
using Xunit;

namespace TalneRel.Tests
{
    public class GrupoChipsTests
    {
        [Fact]
        public void PrimeiroComecaAtivoEEscolherAvisaSoNaMudanca()
        {
            var grupo = new GrupoChips().Com("Todos", null).Com("C:", "C:").Com("D:", "D:");
            int avisos = 0;
            grupo.Mudou += () => avisos++;
            Assert.True(grupo.Itens[0].Ativo);
            Assert.Null(grupo.Valor);

            grupo.Escolher(grupo.Itens[2]);
            // Choosing the item that is already active again raises no second Mudou.
            grupo.Escolher(grupo.Itens[2]);

            Assert.Equal(1, avisos);
            Assert.Equal("D:", grupo.Valor);
            Assert.False(grupo.Itens[0].Ativo);
        }

        [Fact]
        public void MarcarValorDesconhecidoVoltaAoPrimeiroSemAvisar()
        {
            var grupo = new GrupoChips().Com("Todos", null).Com("C:", "C:");
            int avisos = 0;
            grupo.Mudou += () => avisos++;

            grupo.Marcar("C:");
            Assert.Equal("C:", grupo.Valor);
            // An unknown value falls back to the first item and still raises no Mudou.
            grupo.Marcar("Z:");

            Assert.Null(grupo.Valor);
            Assert.True(grupo.Itens[0].Ativo);
            Assert.Equal(0, avisos);
        }
    }
}
