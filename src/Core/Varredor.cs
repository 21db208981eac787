/*
 * Scans a directory tree into NoPasta and NoArquivo nodes through the native enumeration calls
 * declared in Win32. Ler lists one folder and records its files. It then recurses into the
 * subfolders, either sequentially or through Parallel.ForEach, and adds their totals, so sizes and
 * counts roll up from the leaves. Workers share the Interlocked counters and the last path
 * entered, which another thread can read for progress. On cancellation, Varrer still marks and
 * returns the partial tree.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace TalneRel.Core
{
    /// <summary>
    /// Holds the attribute flags, reparse tags and option values of the Win32 file enumeration API,
    /// together with the P/Invoke declarations that use them.
    /// </summary>
    internal static class Win32
    {
        public const uint SomenteLeitura = 0x1;
        public const uint Oculto = 0x2;
        public const uint Sistema = 0x4;
        public const uint Diretorio = 0x10;
        public const uint PontoDeAnalise = 0x400;     // junção, symlink
        public const uint Offline = 0x1000;
        public const uint BuscarAoAbrir = 0x00040000;
        public const uint BuscarAoLer = 0x00400000;
        public const uint TagJuncao = 0xA0000003;
        public const uint TagAtalhoSimbolico = 0xA000000C;

        public const int InfoBasica = 1;
        public const int BuscaPorNome = 0;
        public const int BuscaGrande = 2;

        /// <summary>
        /// Laid out like WIN32_FIND_DATAW: the size high word comes before the low word, Reservado0
        /// carries the reparse tag of a reparse point, and the names are inline buffers of 260 and
        /// 14 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DadosBusca
        {
            public uint Atributos;
            public uint CriadoBaixo, CriadoAlto;
            public uint AcessoBaixo, AcessoAlto;
            public uint ModificadoBaixo, ModificadoAlto;
            public uint TamanhoAlto, TamanhoBaixo;
            public uint Reservado0, Reservado1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string Nome;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string NomeCurto;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr FindFirstFileExW(string arquivo, int nivel, out DadosBusca dados, int operacao, IntPtr filtro, int opcoes);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool FindNextFileW(IntPtr busca, out DadosBusca dados);

        [DllImport("kernel32.dll")]
        public static extern bool FindClose(IntPtr busca);

        public static readonly IntPtr Invalido = new IntPtr(-1);
    }

    /// Caminha pelo disco lendo cada pasta com FindFirstFileExW + FindNextFileW e FIND_FIRST_EX_LARGE_FETCH.
    public sealed class Varredor
    {
        private readonly CancellationToken _cancelar;
        private readonly ParallelOptions _paralelo;
        private long _bytes;
        private long _arquivos;
        private long _pastas;
        private long _negadas;
        /// <summary>
        /// Volatile, so a progress reader on another thread sees the latest path written by any
        /// worker.
        /// </summary>
        private volatile string _atual = "";

        public Varredor(CancellationToken cancelar, int paralelas)
        {
            _cancelar = cancelar;
            // At least one worker is always used. The token also lets Parallel.ForEach stop by
            // throwing OperationCanceledException.
            _paralelo = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, paralelas), CancellationToken = cancelar };
        }

        public long Bytes => Interlocked.Read(ref _bytes);
        public long Arquivos => Interlocked.Read(ref _arquivos);
        public long Pastas => Interlocked.Read(ref _pastas);
        public long Negadas => Interlocked.Read(ref _negadas);
        public string Atual => _atual;

        public NoPasta Varrer(string raiz)
        {
            var no = new NoPasta { Nome = raiz };
            // Cancellation may arrive directly or wrapped in an AggregateException from the
            // parallel loop. Both are swallowed, so the partial tree is kept.
            try
            {
                Ler(no, raiz, 0);
            }
            catch (OperationCanceledException) { }
            catch (AggregateException e) when (e.InnerException is OperationCanceledException) { }

            Analise.MarcarProgramas(no);
            return no;
        }

        private void Ler(NoPasta pasta, string caminho, int profundidade)
        {
            if (_cancelar.IsCancellationRequested) return;
            _atual = caminho;

            List<NoPasta> subpastas = null;
            var tamanhoLocal = 0L;
            var arquivosLocal = 0L;

            // The \\?\ prefix lifts the classic path-length limit. A root such as C:\ already ends
            // with a backslash, so no second one is added.
            var busca = Win32.FindFirstFileExW(@"\\?\" + (caminho.EndsWith(@"\") ? caminho : caminho + @"\") + "*",
                Win32.InfoBasica, out var d, Win32.BuscaPorNome, IntPtr.Zero, Win32.BuscaGrande);

            // A folder that cannot be opened is marked Negada and counted, and it keeps its zero
            // totals.
            if (busca == Win32.Invalido)
            {
                pasta.Negada = true;
                Interlocked.Increment(ref _negadas);
                return;
            }

            try
            {
                // A continue inside this do-while still evaluates the condition, so a skipped
                // entry still advances to the next one.
                do
                {
                    var nome = d.Nome;
                    if (nome == "." || nome == "..") continue;

                    // Each 64-bit timestamp or size is rebuilt from its high and low 32-bit
                    // halves.
                    var criado = ((long)d.CriadoAlto << 32) | d.CriadoBaixo;
                    var modificado = ((long)d.ModificadoAlto << 32) | d.ModificadoBaixo;

                    // Only junctions and symbolic links are skipped, identified by their tag, and
                    // they are neither listed nor counted. Folders with other reparse tags are
                    // still entered.
                    if ((d.Atributos & Win32.Diretorio) != 0)
                    {
                        // Junção ou symlink: não entra.
                        if ((d.Atributos & Win32.PontoDeAnalise) != 0 &&
                            (d.Reservado0 == Win32.TagJuncao || d.Reservado0 == Win32.TagAtalhoSimbolico))
                            continue;

                        var s = new NoPasta { Nome = nome, Pai = pasta, Atributos = d.Atributos, Criado = criado, Modificado = modificado };
                        pasta.Filhos.Add(s);
                        (subpastas ??= new List<NoPasta>()).Add(s);
                    }
                    else
                    {
                        var tamanho = ((long)d.TamanhoAlto << 32) | d.TamanhoBaixo;
                        // Offline and recall-on-data-access files count as size 0, so cloud-only
                        // placeholders add nothing to folder totals.
                        var naNuvem = (d.Atributos & (Win32.Offline | Win32.BuscarAoLer)) != 0;

                        var a = new NoArquivo
                        {
                            Nome = nome,
                            Pai = pasta,
                            Atributos = d.Atributos,
                            Criado = criado,
                            Modificado = modificado,
                            Acesso = ((long)d.AcessoAlto << 32) | d.AcessoBaixo,
                            Tamanho = naNuvem ? 0 : tamanho,
                            NaNuvem = naNuvem,
                            Tipo = Categorias.DoNome(nome),
                        };
                        pasta.Filhos.Add(a);

                        tamanhoLocal += a.Tamanho;
                        arquivosLocal++;

                        // These flags look only at the folder's own files: EhPrograma needs both
                        // an installer-type .exe and a .dll directly inside the folder.
                        if (a.Tipo == Categoria.Instalador && nome.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                            pasta.TemExe = true;
                        else if (nome.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                            pasta.TemDll = true;

                        // Atividade keeps the largest value among local, non-empty files, and
                        // subfolder maxima are merged in below. In AtividadeComAcesso, the
                        // last-access time can also raise the value.
                        if (!naNuvem && tamanho > 0)
                        {
                            var atividade = a.Atividade;
                            if (atividade > pasta.Atividade) pasta.Atividade = atividade;
                            var c = Math.Max(atividade, a.Acesso);
                            if (c > pasta.AtividadeComAcesso) pasta.AtividadeComAcesso = c;
                        }
                    }
                }
                while (Win32.FindNextFileW(busca, out d));
            }
            finally
            {
                Win32.FindClose(busca);
            }

            // Totals start from the folder's own files. Subfolder totals are added below, only
            // after their Ler calls have finished.
            pasta.Tamanho = tamanhoLocal;
            pasta.QtdArquivos = arquivosLocal;
            pasta.EhPrograma = pasta.TemExe && pasta.TemDll;

            Interlocked.Add(ref _bytes, tamanhoLocal);
            Interlocked.Add(ref _arquivos, arquivosLocal);

            if (subpastas != null)
            {
                Interlocked.Add(ref _pastas, subpastas.Count);

                // Apart from the shared counters, each parallel call writes only to its own
                // subfolder, so the summing loop below reads finished results once ForEach
                // returns.
                if (subpastas.Count > 1 && _paralelo.MaxDegreeOfParallelism > 1)
                    Parallel.ForEach(subpastas, _paralelo, s => Ler(s, Juntar(caminho, s.Nome), profundidade + 1));
                else
                    foreach (var s in subpastas) Ler(s, Juntar(caminho, s.Nome), profundidade + 1);

                foreach (var s in subpastas)
                {
                    pasta.Tamanho += s.Tamanho;
                    pasta.QtdArquivos += s.QtdArquivos;
                    // Each subfolder adds itself plus its descendants: a folder with one subfolder
                    // that holds two more gets 2 + 1 = 3.
                    pasta.QtdPastas += s.QtdPastas + 1;
                    if (s.Atividade > pasta.Atividade) pasta.Atividade = s.Atividade;
                    if (s.AtividadeComAcesso > pasta.AtividadeComAcesso) pasta.AtividadeComAcesso = s.AtividadeComAcesso;
                }
            }

            // Maior primeiro: pasta aberta mostra o que pesa.
            pasta.Filhos.Sort((a, b) => b.Tamanho.CompareTo(a.Tamanho));
        }

        private static string Juntar(string caminho, string nome) =>
            caminho.EndsWith(@"\") ? caminho + nome : caminho + @"\" + nome;
    }
}
