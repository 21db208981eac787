/*
 * Tests for Analise over small in-memory trees built with the Arvore helpers. They cover listing
 * old items, picking the largest files, marking programs, finding nodes by path, summing sizes by
 * category, and editing the tree in place. Each test builds a tree under C:\ and calls Fechar
 * before querying, so totals, sort order and program marks are in place. Dates are relative to
 * DateTime.Now. Old means last active before Limite.
 */
using System;
using System.Linq;
using System.Threading;
using TalneRel.Core;
using Xunit;
using static TalneRel.Tests.Arvore;

namespace TalneRel.Tests
{
    public class AnaliseTests
    {
        /// <summary>
        /// Three years back, well before Limite, so files dated Velho count as old.
        /// </summary>
        private static readonly DateTime Velho = DateTime.Now.AddYears(-3);
        /// <summary>
        /// Ten days back, after Limite, so a file dated Recente makes its folder too recent to list
        /// as a whole.
        /// </summary>
        private static readonly DateTime Recente = DateTime.Now.AddDays(-10);
        /// <summary>
        /// The one-year cutoff passed to Analise.Antigos: activity before it counts as old.
        /// </summary>
        private static readonly DateTime Limite = DateTime.Now.AddYears(-1);

        /// <summary>
        /// Runs Antigos on a single root with the shared cutoff and returns only the paths. The
        /// access flag and the size floor (minimo) default to off and zero.
        /// </summary>
        private static string[] Antigos(NoPasta raiz, bool usarAcesso = false, long minimo = 0) =>
            Analise.Antigos(new[] { raiz }, Limite, usarAcesso, minimo, CancellationToken.None)
                .Select(i => i.No.Caminho).ToArray();

        // ---- antigos

        [Fact]
        public void AntigosListaPastaVelhaInteiraEntraNosRecipientesMaiorPrimeiro()
        {
            // Fotos2019 holds only old files (300 + 250 = 550), so the expected result lists it as
            // one folder. Documents also holds the recent novo.docx, so only its old relatorio.pdf
            // appears.
            var raiz = Raiz();
            var fotos = Pasta(raiz, @"Users\ana\Documents\Fotos2019");
            Arquivo(fotos, "a.jpg", 300, Velho);
            Arquivo(fotos, "b.jpg", 250, Velho);
            Arquivo(Pasta(raiz, @"Users\ana\Documents"), "relatorio.pdf", 400, Velho);
            Arquivo(Pasta(raiz, @"Users\ana\Documents"), "novo.docx", 50, Recente);
            // Downloads é velha por inteiro, mas é pasta do perfil: entra-se nela.
            Arquivo(Pasta(raiz, @"Users\ana\Downloads"), "setup.iso", 500, Velho);
            Arquivo(raiz, "velho.zip", 100, Velho);
            Fechar(raiz);

            var achados = Analise.Antigos(new[] { raiz }, Limite, false, 0, CancellationToken.None);

            // The expected order is by size, largest first: Fotos2019 550, setup.iso 500,
            // relatorio.pdf 400, velho.zip 100. novo.docx is absent because it is recent.
            Assert.Equal(new[]
            {
                @"C:\Users\ana\Documents\Fotos2019", @"C:\Users\ana\Downloads\setup.iso",
                @"C:\Users\ana\Documents\relatorio.pdf", @"C:\velho.zip",
            }, achados.Select(i => i.No.Caminho));
            // A folder listed whole is labelled "Pasta inteira", and a single PDF is labelled
            // "Documento".
            Assert.Equal("Pasta inteira", achados[0].Etiqueta);
            Assert.Equal("Documento", achados[2].Etiqueta);
        }

        [Fact]
        public void AntigosListaUnidadeDeProgramaInteira()
        {
            // bin\x64 has both an .exe and a .dll, and the program unit is expected at Jogos\Jogo.
            // Jogos itself holds a recent leia.txt, so the single expected entry is Jogo with 100
            // + 100 + 300 = 500 bytes.
            var raiz = Raiz();
            var x64 = Pasta(raiz, @"Jogos\Jogo\bin\x64");
            Arquivo(x64, "jogo.exe", 100, Velho);
            Arquivo(x64, "motor.dll", 100, Velho);
            Arquivo(Pasta(raiz, @"Jogos\Jogo"), "dados.pak", 300, Velho);
            Arquivo(Pasta(raiz, "Jogos"), "leia.txt", 10, Recente);
            Fechar(raiz);

            var achado = Assert.Single(Analise.Antigos(new[] { raiz }, Limite, false, 0, CancellationToken.None));

            Assert.Equal(@"C:\Jogos\Jogo", achado.No.Caminho);
            Assert.True(achado.Programa);
            Assert.Equal("Programa ou jogo", achado.Etiqueta);
        }

        [Fact]
        public void AntigosPulaProtegidosNuvemSistemaEAbaixoDoPiso()
        {
            // None of these files is recent. The expected lists show that only the two PDFs in
            // Documents survive the skips.
            var raiz = Raiz();
            Arquivo(Pasta(raiz, @"Windows\Logs"), "velho.zip", 900, Velho);
            Arquivo(Pasta(raiz, @"Users\ana\AppData\Local"), "cache.zip", 900, Velho);
            var docs = Pasta(raiz, @"Users\ana\Documents");
            Arquivo(docs, "nuvem.mp4", 900, Velho, nuvem: true);
            Arquivo(docs, "driver.sys", 900, Velho);
            Arquivo(docs, "pequeno.pdf", 50, Velho);
            Arquivo(docs, "grande.pdf", 200, Velho);
            Arquivo(docs, "novo.pdf", 10, Recente);
            Fechar(raiz);

            // With a 100-byte floor, pequeno.pdf (50) drops out. With no floor, both PDFs are
            // listed, grande (200) before pequeno (50).
            Assert.Equal(new[] { @"C:\Users\ana\Documents\grande.pdf" }, Antigos(raiz, minimo: 100));
            Assert.Equal(new[] { @"C:\Users\ana\Documents\grande.pdf", @"C:\Users\ana\Documents\pequeno.pdf" }, Antigos(raiz));
        }

        [Fact]
        public void AntigosComAcessoArquivoAbertoHaPoucoNaoEhVelho()
        {
            // lido.pdf was modified long ago but read ten days ago. It is old by modification
            // date, and with usarAcesso the recent access keeps it off the list.
            var raiz = Raiz();
            var docs = Pasta(raiz, @"Users\ana\Documents");
            Arquivo(docs, "lido.pdf", 200, Velho, acesso: Recente);
            Arquivo(docs, "novo.pdf", 10, Recente);
            Fechar(raiz);

            Assert.Equal(new[] { @"C:\Users\ana\Documents\lido.pdf" }, Antigos(raiz));
            Assert.Empty(Antigos(raiz, usarAcesso: true));
        }

        // ---- maiores arquivos

        [Fact]
        public void MaioresFiltraPorTipoECortaNaQuantidadeMaiorPrimeiro()
        {
            // Os 12 arquivos da raiz enchem o buffer (4 x 3) antes de a pasta ser lida: o piso passa
            // a ser o 3º maior, e 1150 ainda entra.
            var raiz = Raiz();
            // Sizes run from 100 to 1200 in steps of 100. Only r11 is a video, at 1100 bytes.
            for (int i = 1; i <= 12; i++)
                Arquivo(raiz, "r" + i + (i == 11 ? ".mp4" : ".pdf"), i * 100, Recente);
            Arquivo(Pasta(raiz, "B"), "b1.mp4", 1150, Recente);
            Arquivo(Pasta(raiz, "B"), "b2.pdf", 1050, Recente);
            Fechar(raiz);

            // Top three with no type filter: r12 (1200), b1.mp4 (1150), r11 (1100). With the Video
            // filter and a count of 1, b1.mp4 (1150) beats r11 (1100).
            Assert.Equal(new long[] { 1200, 1150, 1100 },
                Analise.Maiores(new[] { raiz }, null, 3, CancellationToken.None).Select(a => a.Tamanho));
            Assert.Equal(new long[] { 1150 },
                Analise.Maiores(new[] { raiz }, Categoria.Video, 1, CancellationToken.None).Select(a => a.Tamanho));
        }

        // ---- marcação da análise

        [Fact]
        public void MarcarProgramasSobeAteAUnidadeEMarcaOsArquivos()
        {
            // Only bin\x64 holds the .exe/.dll pair. The asserts show the mark settling on Game,
            // two levels up, and not on x64, bin or the root.
            var raiz = Raiz();
            var x64 = Pasta(raiz, @"Game\bin\x64");
            Arquivo(x64, "game.exe", 100, Velho);
            Arquivo(x64, "engine.dll", 100, Velho);
            var dados = Arquivo(x64, "dados.bin", 100, Velho);
            var leia = Arquivo(Pasta(raiz, "Game"), "leia.txt", 10, Velho);
            Fechar(raiz);

            // Pasta finds the existing folder here, so game is the same node that Fechar marked.
            var game = Pasta(raiz, "Game");
            Assert.True(game.UnidadePrograma);
            Assert.False(x64.UnidadePrograma || Pasta(raiz, @"Game\bin").UnidadePrograma || raiz.UnidadePrograma);
            Assert.True(game.ContemPrograma && raiz.ContemPrograma);
            // dados.bin sits inside the unit and is re-typed as Programa. leia.txt, directly in
            // Game, keeps its Documento type.
            Assert.Equal(Categoria.Programa, dados.Tipo);
            Assert.Equal(Categoria.Documento, leia.Tipo);
        }

        // ---- explorar

        [Fact]
        public void AcharPeloCaminhoECaminhoDoNo()
        {
            // Lookup ignores case in both the drive letter and the names. "C:\" returns the root
            // itself. A missing name or another drive returns null.
            var raiz = Raiz();
            var doc = Arquivo(Pasta(raiz, @"Users\ana"), "doc.pdf", 10, Recente);
            Fechar(raiz);

            Assert.Same(doc, Analise.Achar(raiz, @"c:\USERS\Ana\DOC.pdf"));
            Assert.Same(raiz, Analise.Achar(raiz, @"C:\"));
            Assert.Null(Analise.Achar(raiz, @"C:\Users\bia"));
            Assert.Null(Analise.Achar(raiz, @"D:\Users\ana"));
            Assert.Equal(@"C:\Users\ana\doc.pdf", doc.Caminho);
            Assert.Equal(@"C:\", raiz.Caminho);
        }

        [Fact]
        public void PorTipoSomaCadaCategoria()
        {
            // x.pdf (100) and y.PDF (50) both count as Documento even with the upper-case
            // extension, giving 150. z.mp4 gives Video 300. Folders add no entry, so the count is
            // 2.
            var raiz = Raiz();
            Arquivo(Pasta(raiz, "a"), "x.pdf", 100, Recente);
            Arquivo(Pasta(raiz, @"a\b"), "y.PDF", 50, Recente);
            Arquivo(raiz, "z.mp4", 300, Recente);
            Fechar(raiz);

            var soma = Analise.PorTipo(raiz);

            Assert.Equal(2, soma.Count);
            Assert.Equal(150, soma[Categoria.Documento]);
            Assert.Equal(300, soma[Categoria.Video]);
        }

        // ---- mandar para a Lixeira, restaurar e reler

        [Fact]
        public void RemoverDescontaDeCadaAncestral()
        {
            // Before removal ana holds Videos (300 + 100 = 400) and Docs (200).
            var raiz = Raiz();
            var videos = Pasta(raiz, @"Users\ana\Videos");
            Arquivo(videos, "f.mp4", 300, Recente);
            Arquivo(videos, "g.mp4", 100, Recente);
            var pdf = Arquivo(Pasta(raiz, @"Users\ana\Docs"), "d.pdf", 200, Recente);
            Fechar(raiz);

            Analise.Remover(videos);

            // After Videos goes, ana keeps 200 bytes, one file and one folder (Docs). The root
            // keeps 200 bytes, one file and three folders (Users, ana, Docs).
            var ana = Pasta(raiz, @"Users\ana");
            Assert.DoesNotContain(videos, ana.Filhos);
            Assert.Equal((200L, 1L, 1L), (ana.Tamanho, ana.QtdArquivos, ana.QtdPastas));
            Assert.Equal((200L, 1L, 3L), (raiz.Tamanho, raiz.QtdArquivos, raiz.QtdPastas));

            // Removing a file reduces size and file count up the chain. The folder count stays at
            // 3.
            Analise.Remover(pdf);
            Assert.Equal((0L, 0L, 3L), (raiz.Tamanho, raiz.QtdArquivos, raiz.QtdPastas));
        }

        [Fact]
        public void SubstituirAjustaTotaisEOrdemAteARaiz()
        {
            // Before the swap A is 500, B is 300, so X is 800 and sorts ahead of Y at 450.
            var raiz = Raiz();
            var a = Pasta(raiz, @"X\A");
            Arquivo(a, "1.mp4", 300, Recente);
            Arquivo(a, "2.mp4", 200, Recente);
            Arquivo(Pasta(raiz, @"X\B"), "3.mp4", 300, Recente);
            Arquivo(Pasta(raiz, "Y"), "4.mp4", 450, Recente);
            Fechar(raiz);
            // The replacement is named with a full path. The assert below shows Substituir
            // renaming it to "A" and setting its parent to X.
            var nova = new NoPasta { Nome = @"C:\X\A" };
            Arquivo(nova, "1.mp4", 100, Recente);
            Fechar(nova);

            Analise.Substituir(a, nova);

            // New A is 100, so X drops to 300 + 100 = 400 and sorts behind Y (450). X's children
            // also reorder to B, A.
            var x = Pasta(raiz, "X");
            Assert.Equal(("A", x), (nova.Nome, nova.Pai));
            Assert.Equal(new[] { "B", "A" }, x.Filhos.Select(f => f.Nome));
            Assert.Equal(new[] { "Y", "X" }, raiz.Filhos.Select(f => f.Nome));
            Assert.Equal((400L, 2L), (x.Tamanho, x.QtdArquivos));
            // Root total: 400 + 450 = 850. Files: 1 + 1 + 1 = 3. Folders: X, A, B and Y make 4.
            Assert.Equal((850L, 3L, 4L), (raiz.Tamanho, raiz.QtdArquivos, raiz.QtdPastas));
        }

        [Fact]
        public void AdicionarSomaNaCadeiaEReordena()
        {
            // y is actually the Z folder under Y. X (500) sorts ahead of Y (100) at first.
            var raiz = Raiz();
            Arquivo(Pasta(raiz, "X"), "1.mp4", 500, Recente);
            var y = Pasta(raiz, @"Y\Z");
            Arquivo(y, "2.mp4", 100, Recente);
            Fechar(raiz);
            var volta = new NoPasta { Nome = "Volta" };
            Arquivo(volta, "3.mp4", 1000, Recente);
            Fechar(volta);

            // Adding 1000 + 10 under Z lifts Y to 1110, ahead of X (500). Z's children sort as
            // Volta, 2.mp4, 4.pdf.
            Analise.Adicionar(y, volta);
            Analise.Adicionar(y, new NoArquivo { Nome = "4.pdf", Tamanho = 10 });

            Assert.Same(y, volta.Pai);
            Assert.Equal(new[] { "Volta", "2.mp4", "4.pdf" }, y.Filhos.Select(f => f.Nome));
            Assert.Equal(new[] { "Y", "X" }, raiz.Filhos.Select(f => f.Nome));
            // Root total: 500 + 100 + 1000 + 10 = 1610. Files: 4. Folders: X, Y, Z and Volta make
            // 4.
            Assert.Equal((1610L, 4L, 4L), (raiz.Tamanho, raiz.QtdArquivos, raiz.QtdPastas));
        }
    }
}
