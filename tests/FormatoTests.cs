/*
 * Tests for the Formato text helpers, for Categorias (type by extension and which types count as
 * content), and for Datas (FILETIME conversions). Numbers use a comma as the decimal separator,
 * and the number of decimals shrinks as the value grows.
 */
using System;
using TalneRel.Core;
using Xunit;

namespace TalneRel.Tests
{
    public class FormatoTests
    {
        [Fact]
        public void BytesEPercentualComoAsTelasMostram()
        {
            Assert.Equal("512 B", Formato.Bytes(512));
            // 1536 / 1024 = 1.5 shows two decimals. 15 MB shows one, and 200 GB none.
            Assert.Equal("1,50 KB", Formato.Bytes(1536));
            Assert.Equal("15,0 MB", Formato.Bytes(15L << 20));
            Assert.Equal("200 GB", Formato.Bytes(200L << 30));
            // TB is the largest unit: 5 × 2^50 bytes = 5 × 1024 TB = 5120 TB.
            Assert.Equal("5120 TB", Formato.Bytes(5L << 50));

            // Fractions under one tenth of a percent show as "<0,1%". 0.053 gives one decimal, and
            // 0.45 gives a whole number.
            Assert.Equal("<0,1%", Formato.Percentual(0.0005));
            Assert.Equal("5,3%", Formato.Percentual(0.053));
            Assert.Equal("45%", Formato.Percentual(0.45));
        }

        [Fact]
        public void HaContaDiasMesesEAnos()
        {
            var agora = DateTime.Now;
            Assert.Equal("data desconhecida", Formato.Ha(DateTime.MinValue));
            Assert.Equal("hoje", Formato.Ha(agora.AddHours(-3)));
            Assert.Equal("ontem", Formato.Ha(agora.AddHours(-36)));
            Assert.Equal("há 5 dias", Formato.Ha(agora.AddDays(-5)));
            // 45 days reads as one month. 430 days reads as one year and two months. 731 days
            // reads as two years.
            Assert.Equal("há 1 mês", Formato.Ha(agora.AddDays(-45)));
            Assert.Equal("há 1 ano e 2 meses", Formato.Ha(agora.AddDays(-430)));
            Assert.Equal("há 2 anos", Formato.Ha(agora.AddDays(-731)));
        }

        [Fact]
        public void DuracaoEMesAno()
        {
            // Under a minute, seconds show one decimal. 125.7 s becomes 2 min 5 s, dropping the
            // fraction.
            Assert.Equal("5,2 s", Formato.Duracao(TimeSpan.FromSeconds(5.2)));
            Assert.Equal("2 min 5 s", Formato.Duracao(TimeSpan.FromSeconds(125.7)));
            Assert.Equal("set/2026", Formato.MesAno(new DateTime(2026, 9, 15)));
            Assert.Equal("—", Formato.MesAno(DateTime.MinValue));
        }

        [Fact]
        public void CategoriaPelaUltimaExtensaoEOQueEhConteudo()
        {
            // Only the last extension decides, so .tar.gz is typed by .gz. Matching ignores case.
            Assert.Equal(Categoria.Compactado, Categorias.DoNome("backup.tar.gz"));
            Assert.Equal(Categoria.Imagem, Categorias.DoNome("FOTO.JPG"));
            Assert.Equal(Categoria.Outro, Categorias.DoNome("LEIAME"));
            // A trailing dot with nothing after it is typed like a name with no extension.
            Assert.Equal(Categoria.Outro, Categorias.DoNome("arquivo."));

            Assert.True(Categorias.EhConteudo(Categoria.Video) && Categorias.EhConteudo(Categoria.Instalador));
            Assert.False(Categorias.EhConteudo(Categoria.Programa) || Categorias.EhConteudo(Categoria.Sistema)
                || Categorias.EhConteudo(Categoria.Outro) || Categorias.EhConteudo(Categoria.Pasta));
        }

        [Fact]
        public void DatasDesconhecidaEIdaEVolta()
        {
            // Zero or negative FILETIME values map to DateTime.MinValue, which Formato shows as
            // unknown.
            Assert.Equal(DateTime.MinValue, Datas.Converter(0));
            Assert.Equal(DateTime.MinValue, Datas.Converter(-5));
            var d = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Local);
            // A local time survives the round trip through ParaFiletime and Converter.
            Assert.Equal(d, Datas.Converter(Datas.ParaFiletime(d)));
        }
    }
}
