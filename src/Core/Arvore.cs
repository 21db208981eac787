/*
 * Defines the tree nodes: each node links to its parent, and a folder keeps its children in
 * Filhos. Raiz, Profundidade and Caminho are all computed by walking the Pai links upward. Times
 * are FILETIME longs, turned into local DateTime through Datas.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TalneRel.Core
{
    public abstract class No
    {
        public string Nome;
        public NoPasta Pai;
        public long Tamanho;
        public uint Atributos;
        public long Criado;
        public long Modificado;

        public abstract bool EhPasta { get; }

        public bool Oculto { get { return (Atributos & Win32.Oculto) != 0; } }
        public bool DeSistema { get { return (Atributos & Win32.Sistema) != 0; } }

        public NoPasta Raiz
        {
            get
            {
                No n = this;
                while (n.Pai != null) n = n.Pai;
                // The top of every chain is assumed to be a folder.
                return (NoPasta)n;
            }
        }

        public int Profundidade
        {
            // A root is at depth 0, its children at 1.
            get { int d = 0; for (NoPasta p = Pai; p != null; p = p.Pai) d++; return d; }
        }

        public string Caminho
        {
            get
            {
                if (Pai == null) return Nome;
                var partes = new List<string>();
                for (No n = this; n.Pai != null; n = n.Pai) partes.Add(n.Nome);
                var sb = new StringBuilder(Raiz.Nome);
                for (int i = partes.Count - 1; i >= 0; i--)
                { if (sb[sb.Length - 1] != '\\') sb.Append('\\'); sb.Append(partes[i]); }
                return sb.ToString();
            }
        }

        public DateTime DataModificado { get { return Datas.Converter(Modificado); } }
        public DateTime DataCriado { get { return Datas.Converter(Criado); } }
    }

    public sealed class NoArquivo : No
    {
        public long Acesso;
        public Categoria Tipo;
        public bool NaNuvem;

        public override bool EhPasta { get { return false; } }
        /// <summary>
        /// The later of creation and modification time.
        /// </summary>
        public long Atividade { get { return Math.Max(Criado, Modificado); } }
    }

    public sealed class NoPasta : No
    {
        public long QtdArquivos;
        public long QtdPastas;
        public long Atividade;
        public long AtividadeComAcesso;
        public bool Negada;
        public bool EhPrograma;
        public bool UnidadePrograma;
        public bool ContemPrograma;
        internal bool TemExe;
        internal bool TemDll;
        /// <summary>
        /// Analise keeps this ordered by Tamanho, largest first, after each edit.
        /// </summary>
        public readonly List<No> Filhos = new List<No>();

        public override bool EhPasta { get { return true; } }
    }
}
