using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TalneRel.Core
{
    /// <summary>Um item que já está na Lixeira do Windows.</summary>
    public sealed class ItemLixeira
    {
        public string Nome;               // como era chamado na origem
        public string Origem;             // caminho de origem, ainda com o nome original
        public string CaminhoNaLixeira;   // $Recycle.Bin\SID\$Rxxxxx (o conteúdo de fato)
        public string ArquivoInfo;        // $Recycle.Bin\SID\$Ixxxxx (os metadados)
        public long Tamanho;
        public DateTime Apagado;          // vem em FILETIME
        public bool EhPasta;
        public string Disco;              // raiz do disco, ex.: "C:"
    }

    /// <summary>
    /// Lixeira do Windows pela API do shell (SHFileOperation), sem WMI e sem
    /// PowerShell, então não abre janela.
    /// </summary>
    public static class Lixeira
    {
        /// <summary>Janela que será a dona dos diálogos de confirmação. 0 = sem dono.</summary>
        public static IntPtr Dono = IntPtr.Zero;
        // ---------------------------- SHFileOperation ----------------------------
        // O SHFILEOPSTRUCT muda com a arquitetura (alinhamento do 64 bits), então há uma
        // versão de cada, escolhida em tempo de execução.

        private const uint ApagarOperacao     = 0x00000003;   // FO_DELETE
        private const ushort SemConfirmar      = 0x0010;       // FOF_NOCONFIRMATION
        private const ushort PermitirDesfazer  = 0x0040;       // FOF_ALLOWUNDO
        private const ushort AvisarSeForApagarDeVez = 0x4000;  // FOF_WANTNUKEWARNING

        private const int SHCNE_CREATE = 0x00000002;
        private const int SHCNE_DELETE = 0x00000004;
        private const int SHCNE_MKDIR  = 0x00000008;
        private const int SHCNE_RMDIR  = 0x00000010;
        private const uint SHCNF_PATHW = 0x0005;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Operacao64
        {
            public IntPtr Janela;
            public uint Funcao;
            public string De;          // duplo ('\0'), uma entrada só
            public string Para;        // ignorado no FO_DELETE
            public ushort Opcoes;
            public int Abortada;
            public IntPtr Nomes;       // ignorado
            public string Titulo;      // ignorado
        }

        /// <summary>
        /// Pack = 1 matches the packed 32-bit layout. On 64-bit the default alignment is used.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        private struct Operacao32
        {
            public IntPtr Janela;
            public uint Funcao;
            public string De;
            public string Para;
            public ushort Opcoes;
            public int Abortada;
            public IntPtr Nomes;
            public string Titulo;
        }

        [DllImport("shell32.dll", EntryPoint = "SHFileOperationW", CharSet = CharSet.Unicode)]
        private static extern int Operar64(ref Operacao64 op);

        [DllImport("shell32.dll", EntryPoint = "SHFileOperationW", CharSet = CharSet.Unicode)]
        private static extern int Operar32(ref Operacao32 op);

        /// <summary>Esvazia a lixeira de uma raiz (ex.: "C:\"). null = todos os discos.</summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHEmptyRecycleBinW(IntPtr janela, string raiz, uint opcoes);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern void SHChangeNotify(int evento, uint tipo, string item1, IntPtr item2);

        /// <summary>Manda para a Lixeira. Bloqueia até o usuário responder ao diálogo (se houver diálogo).</summary>
        public static Task<Tuple<ResultadoLixeira, string>> EnviarAsync(string caminho)
        {
            // Roda numa thread STA: os diálogos do shell exigem esse apartment.
            // Há uma por envio e ela morre ao terminar.
            var tcs = new TaskCompletionSource<Tuple<ResultadoLixeira, string>>();
            // Exceptions are turned into a Result instead of faulting the Task, so whoever awaits
            // it never gets an exception.
            var t = new Thread(() =>
            {
                try { tcs.SetResult(Enviar(caminho)); }
                catch (Exception e) { tcs.SetResult(Tuple.Create(ResultadoLixeira.Erro, e.Message)); }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            return tcs.Task;
        }

        public static List<ItemLixeira> Listar(IEnumerable<string> raizes)
        {
            var itens = new List<ItemLixeira>();
            // Each user's Recycle Bin lives under their SID, so only the current user's items are
            // listed.
            var sid = WindowsIdentity.GetCurrent().User.Value;

            foreach (var raiz in raizes)
            {
                var pasta = Path.Combine(raiz, "$Recycle.Bin", sid);
                string[] infos;
                try { infos = Directory.GetFiles(pasta, "$I*"); }
                catch { continue; }

                foreach (var info in infos)
                {
                    var item = LerInfo(info);
                    if (item == null) continue;
                    item.Disco = raiz.TrimEnd('\\');
                    item.CaminhoNaLixeira = Path.Combine(pasta, "$R" + Path.GetFileName(info).Substring(2));
                    item.EhPasta = Directory.Exists(item.CaminhoNaLixeira);
                    // item cujo conteúdo sumiu não vale o espaço na lista: não tem o que fazer com ele
                    if (item.EhPasta || File.Exists(item.CaminhoNaLixeira)) itens.Add(item);
                }
            }
            return itens;
        }

        private static ItemLixeira LerInfo(string arquivo)
        {
            try
            {
                var b = File.ReadAllBytes(arquivo);
                // Fields used here: version at offset 0, size at 8, deletion FILETIME at 16, and
                // the path from offset 24.
                if (b.Length < 24) return null;

                long versao = BitConverter.ToInt64(b, 0);
                string origem;
                if (versao == 2)
                {
                    // Version 2 stores the character count at 24 and the path from 28. The byte
                    // count is limited to what the file has.
                    int chars = BitConverter.ToInt32(b, 24);
                    origem = Encoding.Unicode.GetString(b, 28, Math.Min(chars * 2, b.Length - 28));
                }
                else if (versao == 1)
                {
                    // Windows 7: caminho fixo de 260 caracteres
                    origem = Encoding.Unicode.GetString(b, 24, Math.Min(520, b.Length - 24));
                }
                else
                {
                    return null;
                }
                origem = origem.TrimEnd('\0');
                int n = origem.IndexOf('\0');
                // Cuts at the first null in case the fixed-size field carries leftovers after the
                // path.
                if (n >= 0) origem = origem.Substring(0, n);

                return new ItemLixeira
                {
                    ArquivoInfo = arquivo,
                    Origem = origem,
                    Nome = Path.GetFileName(origem.TrimEnd('\\')),
                    Tamanho = BitConverter.ToInt64(b, 8),
                    Apagado = Datas.Converter(BitConverter.ToInt64(b, 16)),
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Remove o item da Lixeira e devolve para o nome original (com sufixo se já existir algo lá).
        /// Quem devolve é a mão, não o Windows, então precisa mexer nos dois arquivos do item junto.
        /// </summary>
        public static string Restaurar(ItemLixeira item)
        {
            string destino = item.Origem;
            string pai = Path.GetDirectoryName(destino);
            if (pai != null) Directory.CreateDirectory(pai);

            int n = 1;
            // Appends " (restaurado)", then " (restaurado 2)" and so on until the name is free.
            // Extensions are kept for files only.
            while (File.Exists(destino) || Directory.Exists(destino))
            {
                string s = n == 1 ? " (restaurado)" : " (restaurado " + n + ")";
                string nome = item.EhPasta ? Path.GetFileName(item.Origem) : Path.GetFileNameWithoutExtension(item.Origem);
                string ext = item.EhPasta ? "" : Path.GetExtension(item.Origem);
                destino = Path.Combine(pai ?? "", nome + s + ext);
                n++;
            }

            if (item.EhPasta) Directory.Move(item.CaminhoNaLixeira, destino);
            else File.Move(item.CaminhoNaLixeira, destino);

            try { File.Delete(item.ArquivoInfo); } catch { /* sem o .$I a lista é que erra, não o arquivo */ }

            // Tells Explorer about both the removal and the creation so that open windows update.
            SHChangeNotify(item.EhPasta ? SHCNE_RMDIR : SHCNE_DELETE, SHCNF_PATHW, item.CaminhoNaLixeira, IntPtr.Zero);
            SHChangeNotify(item.EhPasta ? SHCNE_MKDIR : SHCNE_CREATE, SHCNF_PATHW, destino, IntPtr.Zero);
            return destino;
        }

        /// <summary>Esvazia a lixeira daquele disco, de uma vez.</summary>
        public static Task<int> EsvaziarAsync(string raiz)
        {
            var tcs = new TaskCompletionSource<int>();
            var t = new Thread(() =>
            {
                // Returns the shell's HRESULT, 0 on success, or -1 if the call throws.
                try { tcs.SetResult(SHEmptyRecycleBinW(Dono, raiz, 0x0001 /* sem confirmação */)); }
                catch (Exception) { tcs.SetResult(-1); }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            return tcs.Task;
        }

        // ------------------------------------------------------------------------

        private static Tuple<ResultadoLixeira, string> Enviar(string caminho)
        {
            // MAX_PATH: o shell não aceita caminhos maiores.
            if (caminho.Length >= 260)
                return Tuple.Create(ResultadoLixeira.Erro,
                    "O caminho é longo demais para a Lixeira do Windows. Abra no Explorer e mova para uma pasta mais curta.");
            if (!File.Exists(caminho) && !Directory.Exists(caminho))
                return Tuple.Create(ResultadoLixeira.Erro, "O item não existe mais (foi apagado ou movido depois da análise).");

            // Duplo terminado em nulo: é o que o shell espera.
            var de = caminho + '\0';
            // With ALLOWUNDO the item goes to the Recycle Bin. NOCONFIRMATION removes the usual
            // prompt, but the shell still warns when the item would be deleted permanently.
            ushort opcoes = (ushort)(SemConfirmar | PermitirDesfazer | AvisarSeForApagarDeVez);

            int r;
            bool abortada;
            // IntPtr.Size tells whether the process is 64-bit, and that picks the struct layout
            // that matches.
            if (IntPtr.Size == 8)
            {
                var op = new Operacao64 { Janela = Dono, Funcao = ApagarOperacao, De = de, Opcoes = opcoes };
                r = Operar64(ref op);
                abortada = op.Abortada != 0;
            }
            else
            {
                var op = new Operacao32 { Janela = Dono, Funcao = ApagarOperacao, De = de, Opcoes = opcoes };
                r = Operar32(ref op);
                abortada = op.Abortada != 0;
            }

            // Cancellation is checked before the return code, so the user declining the warning is
            // reported as Cancelado rather than as an error.
            if (abortada) return Tuple.Create(ResultadoLixeira.Cancelado, (string)null);
            if (r != 0)
                return Tuple.Create(ResultadoLixeira.Erro,
                    "O Windows não conseguiu mandar para a Lixeira (código " + r + "). Algum arquivo pode estar aberto em outro programa.");
            return Tuple.Create(ResultadoLixeira.Ok, (string)null);
        }
    }
}
