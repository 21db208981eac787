/*
 * Test helpers that build NoPasta/NoArquivo trees by hand. Pasta creates or reuses folder chains,
 * and Arquivo adds files with their dates and category. Fechar then sums totals and activity
 * bottom-up, sorts children by size, and runs Analise.MarcarProgramas. Trees must be closed with
 * Fechar before any Analise query.
 */
using System;
using TalneRel.Core;

namespace TalneRel.Tests
{
    /// <summary>
    /// Monta árvores como o Varredor as deixa: totais somados, atividade das pastas, filhos do
    /// maior para o menor e os programas marcados por Analise.MarcarProgramas.
    /// </summary>
    internal static class Arvore
    {
        /// <summary>
        /// The default root name is "C:\", which is what the Caminho asserts build on.
        /// </summary>
        public static NoPasta Raiz(string nome = "C:\\") => new NoPasta { Nome = nome };

        /// <summary>Cria (ou acha) as pastas de um caminho relativo, ex.: @"Users\ana\Documents".</summary>
        public static NoPasta Pasta(NoPasta pai, string caminho, uint atributos = 0)
        {
            foreach (var nome in caminho.Split('\\'))
            {
                // The name match is exact and case-sensitive. Because of the "as NoPasta" cast, a
                // file with the same name is not reused and a new folder is added.
                var achada = pai.Filhos.Find(f => f.Nome == nome) as NoPasta;
                if (achada == null)
                {
                    // Attributes apply only to folders created by this call. A folder that already
                    // exists keeps its own.
                    achada = new NoPasta { Nome = nome, Pai = pai, Atributos = atributos };
                    pai.Filhos.Add(achada);
                }
                pai = achada;
            }
            return pai;
        }

        public static NoArquivo Arquivo(NoPasta pai, string nome, long tamanho, DateTime quando,
            DateTime? acesso = null, bool nuvem = false, uint atributos = 0)
        {
            // Created and modified are both set to quando. Access defaults to quando unless given.
            var a = new NoArquivo
            {
                Nome = nome, Pai = pai, Atributos = atributos,
                Criado = Datas.ParaFiletime(quando), Modificado = Datas.ParaFiletime(quando),
                Acesso = Datas.ParaFiletime(acesso ?? quando),
                // O Varredor conta o arquivo só na nuvem como zero byte.
                Tamanho = nuvem ? 0 : tamanho, NaNuvem = nuvem, Tipo = Categorias.DoNome(nome),
            };
            pai.Filhos.Add(a);
            return a;
        }

        public static NoPasta Fechar(NoPasta raiz)
        {
            // Somar runs first, so totals, activity, EhPrograma and the size order are set before
            // MarcarProgramas runs.
            Somar(raiz);
            Analise.MarcarProgramas(raiz);
            return raiz;
        }

        /// <summary>
        /// This recurses post-order: each subfolder is fully summed and sorted before its totals
        /// are added to the parent.
        /// </summary>
        private static void Somar(NoPasta pasta)
        {
            bool exe = false, dll = false;
            foreach (var f in pasta.Filhos)
            {
                if (f is NoPasta s)
                {
                    Somar(s);
                    pasta.Tamanho += s.Tamanho;
                    pasta.QtdArquivos += s.QtdArquivos;
                    // The +1 counts the subfolder itself on top of its own descendant folders.
                    pasta.QtdPastas += s.QtdPastas + 1;
                    pasta.Atividade = Math.Max(pasta.Atividade, s.Atividade);
                    pasta.AtividadeComAcesso = Math.Max(pasta.AtividadeComAcesso, s.AtividadeComAcesso);
                    continue;
                }
                var a = (NoArquivo)f;
                pasta.Tamanho += a.Tamanho;
                pasta.QtdArquivos++;
                // An .exe counts only if Categorias typed it as Instalador. Both suffix checks are
                // case-sensitive.
                exe |= a.Tipo == Categoria.Instalador && a.Nome.EndsWith(".exe");
                dll |= a.Nome.EndsWith(".dll");
                // Cloud-only and empty files still add to size and count, but never to activity.
                if (a.NaNuvem || a.Tamanho <= 0) continue;
                pasta.Atividade = Math.Max(pasta.Atividade, a.Atividade);
                // The access-aware activity takes the later of the file's activity and its last
                // access.
                pasta.AtividadeComAcesso = Math.Max(pasta.AtividadeComAcesso, Math.Max(a.Atividade, a.Acesso));
            }
            pasta.EhPrograma = exe && dll;
            // Children are sorted largest first. A folder sorts by its summed total.
            pasta.Filhos.Sort((a, b) => b.Tamanho.CompareTo(a.Tamanho));
        }
    }
}
