/*
 * Works over an in-memory tree of NoPasta and NoArquivo nodes, walking it with explicit stacks
 * rather than recursion. MarcarProgramas picks the folder that stands for each program and retags
 * its loose files. Antigos then reads the UnidadePrograma and ContemPrograma flags to report whole
 * programs instead of their files. Remover, Substituir and Adicionar edit the tree and pass every
 * change through Descontar. Descontar keeps each ancestor's totals and the size-descending order
 * of child lists in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace TalneRel.Core
{
    public sealed class ItemAntigo
    {
        public No No;
        public long Atividade;
        public string Etiqueta;
        public bool Programa;
    }

    public static class Analise
    {
        /// <summary>
        /// Folder names treated as layers inside a program rather than the program itself: a marked
        /// folder with one of these names passes the unit role up to its parent. Matching ignores
        /// case.
        /// </summary>
        private static readonly HashSet<string> SubpastasDePrograma = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "bin", "bin32", "bin64", "binaries", "win32", "win64", "x64", "x86", "amd64", "arm64",
            "release", "debug", "shipping", "game", "engine", "client", "retail", "_retail_", "_classic_",
            "current", "app", "program", "runtime", "live"
        };

        /// <summary>
        /// For each folder flagged EhPrograma below raiz, climbs to the folder for the whole
        /// program. Example: with EhPrograma on raiz\Jogos\X\Binaries\Win64, Win64 and Binaries are
        /// in the set, so the climb reaches X. X is not in the set, so unless Jogos holds another
        /// folder named Engine, X becomes the unit.
        /// </summary>
        public static void MarcarProgramas(NoPasta raiz)
        {
            var pilha = new Stack<NoPasta>();
            pilha.Push(raiz);
            while (pilha.Count > 0)
            {
                var pasta = pilha.Pop();
                foreach (var f in pasta.Filhos)
                {
                    var fp = f as NoPasta;
                    if (fp != null) pilha.Push(fp);
                }
                if (!pasta.EhPrograma || pasta.Pai == null) continue;

                var unidade = pasta;
                // The Pai.Pai test keeps raiz itself from ever becoming a unit; the highest
                // possible unit is a direct child of raiz.
                while (unidade.Pai != null && unidade.Pai.Pai != null)
                {
                    // A sibling folder named Engine also lets the climb continue, even when the
                    // current name is not in the set.
                    bool engine = unidade.Pai.Filhos.Exists(delegate(No x) { return x.EhPasta && x != unidade && x.Nome.Equals("Engine", StringComparison.OrdinalIgnoreCase); });
                    if (!SubpastasDePrograma.Contains(unidade.Nome) && !engine) break;
                    unidade = unidade.Pai;
                }

                // Several marked folders can resolve to one unit; only the first does the work, so
                // its files are not walked again.
                if (unidade.UnidadePrograma) continue;
                unidade.UnidadePrograma = true;
                // This loop flags a whole chain up to the root, so an ancestor already flagged
                // here already has all of its own ancestors flagged.
                for (var p = unidade; p != null && !p.ContemPrograma; p = p.Pai) p.ContemPrograma = true;
                ArquivosDoPrograma(unidade);
            }
        }

        /// <summary>
        /// Retags every Outro file anywhere under the unit as Programa; files whose extension
        /// already gave them a category keep it.
        /// </summary>
        private static void ArquivosDoPrograma(NoPasta unidade)
        {
            var pilha = new Stack<NoPasta>();
            pilha.Push(unidade);
            while (pilha.Count > 0)
            {
                foreach (var f in pilha.Pop().Filhos)
                {
                    var fp = f as NoPasta;
                    if (fp != null) { pilha.Push(fp); continue; }
                    // The cast relies on children being either NoPasta or NoArquivo.
                    var a = (NoArquivo)f;
                    if (a.Tipo == Categoria.Outro) a.Tipo = Categoria.Programa;
                }
            }
        }

        /// <summary>
        /// Collects folders and content files last active before limite, largest first. Roots are
        /// never reported whole: only their files are listed and their subfolders pushed. An old
        /// folder that is not a container becomes one item and is not entered; otherwise its files
        /// are listed and its subfolders examined.
        /// </summary>
        public static List<ItemAntigo> Antigos(IEnumerable<NoPasta> raizes, DateTime limite, bool usarAcesso, long tamanhoMinimo, CancellationToken cancelar)
        {
            // UTC FILETIME, the same scale as the node time fields, so plain long comparisons
            // work.
            long corte = Datas.ParaFiletime(limite);
            var achados = new List<ItemAntigo>();
            var pilha = new Stack<NoPasta>();
            foreach (var raiz in raizes)
            {
                ListarArquivos(raiz, corte, usarAcesso, tamanhoMinimo, achados);
                foreach (var f in raiz.Filhos)
                {
                    var fp = f as NoPasta;
                    if (fp != null) pilha.Push(fp);
                }
            }
            while (pilha.Count > 0)
            {
                cancelar.ThrowIfCancellationRequested();
                var pasta = pilha.Pop();
                // A folder's Tamanho includes everything beneath it, so one below the minimum
                // cannot hold a file that meets it and is dropped with its subtree. Math.Max makes
                // a tamanhoMinimo of 0 still skip empty folders.
                if (pasta.Tamanho < Math.Max(1, tamanhoMinimo) || Protecao.Protegido(pasta)) continue;
                long ativ = usarAcesso ? pasta.AtividadeComAcesso : pasta.Atividade;
                // Activity of 0 or less means unknown and never counts as old.
                bool antiga = ativ > 0 && ativ < corte;
                // Units are reported only when old and are never descended, so their files never
                // appear one by one.
                if (pasta.UnidadePrograma)
                {
                    if (antiga) achados.Add(new ItemAntigo { No = pasta, Atividade = ativ, Etiqueta = "Programa ou jogo", Programa = true });
                    continue;
                }
                if (antiga && !Protecao.EhRecipiente(pasta))
                {
                    achados.Add(new ItemAntigo { No = pasta, Atividade = ativ, Programa = pasta.ContemPrograma, Etiqueta = pasta.ContemPrograma ? "Pasta com programas" : "Pasta inteira" });
                }
                else
                {
                    ListarArquivos(pasta, corte, usarAcesso, tamanhoMinimo, achados);
                    foreach (var f in pasta.Filhos)
                    {
                        var fp = f as NoPasta;
                        if (fp != null) pilha.Push(fp);
                    }
                }
            }
            // Files and folders are ranked together by Tamanho, descending.
            achados.Sort(delegate(ItemAntigo a, ItemAntigo b) { return b.No.Tamanho.CompareTo(a.No.Tamanho); });
            return achados;
        }

        /// <summary>
        /// Lists only pasta's direct files that are not NaNuvem, are at least max(1, tamanhoMinimo)
        /// bytes, fall in a content category, have a known activity before corte, and are not
        /// protected.
        /// </summary>
        private static void ListarArquivos(NoPasta pasta, long corte, bool usarAcesso, long tamanhoMinimo, List<ItemAntigo> lista)
        {
            foreach (var f in pasta.Filhos)
            {
                var a = f as NoArquivo;
                if (a == null || a.NaNuvem || a.Tamanho < Math.Max(1, tamanhoMinimo) || !Categorias.EhConteudo(a.Tipo)) continue;
                // With usarAcesso a recent last access keeps a long-unwritten file from counting
                // as old.
                long ativ = usarAcesso ? Math.Max(a.Atividade, a.Acesso) : a.Atividade;
                if (ativ <= 0 || ativ >= corte) continue;
                if (Protecao.Protegido(a)) continue;
                lista.Add(new ItemAntigo { No = a, Atividade = ativ, Etiqueta = Categorias.Nome(a.Tipo) });
            }
        }

        /// <summary>
        /// Keeps the quantidade largest files in a buffer of four times quantidade. When the buffer
        /// is full it is sorted and cut back to quantidade, and its smallest size becomes
        /// corteMinimo; later files at or below it are rejected at once. Example: quantidade 10
        /// gives 40 slots, and after a trim only files larger than the 10th biggest so far get in.
        /// </summary>
        public static List<NoArquivo> Maiores(IEnumerable<NoPasta> raizes, Categoria? tipo, int quantidade, CancellationToken cancelar)
        {
            var lista = new List<NoArquivo>(quantidade * 4);
            long corteMinimo = 0;
            var pilha = new Stack<NoPasta>();
            foreach (var raiz in raizes) pilha.Push(raiz);
            while (pilha.Count > 0)
            {
                cancelar.ThrowIfCancellationRequested();
                foreach (var f in pilha.Pop().Filhos)
                {
                    var p = f as NoPasta;
                    if (p != null) { pilha.Push(p); continue; }
                    var a = (NoArquivo)f;
                    if (a.Tamanho <= corteMinimo) continue;
                    if (tipo.HasValue && a.Tipo != tipo.Value) continue;
                    lista.Add(a);
                    if (lista.Count >= quantidade * 4)
                    {
                        lista.Sort(delegate(NoArquivo x, NoArquivo y) { return y.Tamanho.CompareTo(x.Tamanho); });
                        lista.RemoveRange(quantidade, lista.Count - quantidade);
                        corteMinimo = lista[lista.Count - 1].Tamanho;
                    }
                }
            }
            // Covers a buffer that never filled, or refilled only partly after the last trim.
            lista.Sort(delegate(NoArquivo x, NoArquivo y) { return y.Tamanho.CompareTo(x.Tamanho); });
            if (lista.Count > quantidade) lista.RemoveRange(quantidade, lista.Count - quantidade);
            return lista;
        }

        /// <summary>
        /// Detaches no and subtracts it from every ancestor. Example: a 500-byte folder with 3
        /// files and 2 subfolders lowers each ancestor by 500 bytes, 3 files and 3 folders,
        /// counting itself. A root is left alone.
        /// </summary>
        public static void Remover(No no)
        {
            var pai = no.Pai;
            if (pai == null) return;
            pai.Filhos.Remove(no);
            var p = no as NoPasta;
            Descontar(pai, no.Tamanho, p != null ? p.QtdArquivos : 1, p != null ? p.QtdPastas + 1 : 0);
        }

        /// <summary>
        /// Puts a freshly read folder in velha's place, carrying over identity and the unit flag,
        /// and applies only the difference: velha 800 bytes, nova 500 shrinks each ancestor by 300.
        /// velha must have a parent.
        /// </summary>
        public static void Substituir(NoPasta velha, NoPasta nova)
        {
            var pai = velha.Pai;
            nova.Nome = velha.Nome; nova.Pai = pai; nova.Atributos = velha.Atributos;
            nova.Criado = velha.Criado; nova.Modificado = velha.Modificado;
            nova.UnidadePrograma = velha.UnidadePrograma;
            int i = pai.Filhos.IndexOf(velha);
            if (i >= 0) pai.Filhos[i] = nova;
            // Needed here because Descontar re-sorts only the lists above this one.
            pai.Filhos.Sort(delegate(No a, No b) { return b.Tamanho.CompareTo(a.Tamanho); });
            Descontar(pai, velha.Tamanho - nova.Tamanho, velha.QtdArquivos - nova.QtdArquivos, velha.QtdPastas - nova.QtdPastas);
        }

        public static void Adicionar(NoPasta pai, No novo)
        {
            novo.Pai = pai;
            pai.Filhos.Add(novo);
            pai.Filhos.Sort(delegate(No a, No b) { return b.Tamanho.CompareTo(a.Tamanho); });
            var p = novo as NoPasta;
            // Negated amounts make Descontar add: a 200-byte file raises each ancestor by 200
            // bytes and one file.
            Descontar(pai, -novo.Tamanho, p != null ? -p.QtdArquivos : -1, p != null ? -(p.QtdPastas + 1) : 0);
        }

        /// <summary>
        /// Resolves a backslash path against raiz, ignoring case. The path must start with
        /// raiz.Nome, and empty pieces are dropped, so C:\ with C:\Docs\x.txt walks Docs then
        /// x.txt. A missing name, or a file before the last piece, gives null.
        /// </summary>
        public static No Achar(NoPasta raiz, string caminho)
        {
            if (!caminho.StartsWith(raiz.Nome, StringComparison.OrdinalIgnoreCase)) return null;
            No no = raiz;
            string[] partes = caminho.Substring(raiz.Nome.Length).Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < partes.Length; i++)
            {
                string parte = partes[i];
                var p = no as NoPasta;
                no = p == null ? null : p.Filhos.Find(delegate(No f) { return f.Nome.Equals(parte, StringComparison.OrdinalIgnoreCase); });
                if (no == null) return null;
            }
            return no;
        }

        /// <summary>
        /// Builds a node for a path on disk: a folder is scanned, then gets its name, attributes
        /// and UTC FILETIME dates. A file becomes a NoArquivo with no Pai. Anything else yields
        /// null.
        /// </summary>
        public static No Ler(string caminho)
        {
            if (Directory.Exists(caminho))
            {
                var pasta = new Varredor(CancellationToken.None, 4).Varrer(caminho);
                var d = new DirectoryInfo(caminho);
                pasta.Nome = d.Name;
                pasta.Atributos = (uint)d.Attributes;
                pasta.Criado = d.CreationTimeUtc.ToFileTimeUtc();
                pasta.Modificado = d.LastWriteTimeUtc.ToFileTimeUtc();
                return pasta;
            }
            if (File.Exists(caminho))
            {
                var f = new FileInfo(caminho);
                return new NoArquivo
                {
                    Nome = f.Name,
                    Tamanho = f.Length,
                    Atributos = (uint)f.Attributes,
                    Tipo = Categorias.DoNome(f.Name),
                    Criado = f.CreationTimeUtc.ToFileTimeUtc(),
                    Modificado = f.LastWriteTimeUtc.ToFileTimeUtc(),
                    Acesso = f.LastAccessTimeUtc.ToFileTimeUtc()
                };
            }
            return null;
        }

        /// <summary>
        /// Applies the change from inicio up to the root, then re-sorts each ancestor's parent list
        /// so siblings stay in descending size order; inicio's own list is not re-sorted.
        /// </summary>
        private static void Descontar(NoPasta inicio, long bytes, long arquivos, long pastas)
        {
            for (var p = inicio; p != null; p = p.Pai) { p.Tamanho -= bytes; p.QtdArquivos -= arquivos; p.QtdPastas -= pastas; }
            for (var p = inicio; p.Pai != null; p = p.Pai)
                p.Pai.Filhos.Sort(delegate(No a, No b) { return b.Tamanho.CompareTo(a.Tamanho); });
        }

        /// <summary>
        /// Sums file bytes per category over the subtree; a category with no files has no entry
        /// rather than zero.
        /// </summary>
        public static Dictionary<Categoria, long> PorTipo(NoPasta raiz)
        {
            var soma = new Dictionary<Categoria, long>();
            var pilha = new Stack<NoPasta>();
            pilha.Push(raiz);
            while (pilha.Count > 0)
            {
                foreach (var f in pilha.Pop().Filhos)
                {
                    var p = f as NoPasta;
                    if (p != null) { pilha.Push(p); continue; }
                    var a = (NoArquivo)f;
                    long atual;
                    soma.TryGetValue(a.Tipo, out atual);
                    soma[a.Tipo] = atual + a.Tamanho;
                }
            }
            return soma;
        }
    }
}
