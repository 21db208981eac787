namespace TalneRel.Core
{
    /// <summary>Categoria dos arquivos.</summary>
    public enum Categoria : byte
    {
        /// <summary>
        /// The byte values are fixed by this order. Inserting a member in the middle shifts every
        /// later value.
        /// </summary>
        Outro = 0, Video, Imagem, Audio, Documento,
        Projeto, Compactado, Instalador, Programa, Sistema, Pasta
    }

    public static class Produto
    {
        /// <summary>
        /// The display name and the data folder name are separate constants, so renaming one does
        /// not move the other.
        /// </summary>
        public const string Nome = "TalneRel";
        public const string NomeParte1 = "VELDATIX";
        public const string NomeParte2 = "DISK";
        public const string Versao = "1.0";

        /// <summary>Código estável do app.</summary>
        public const string CodigoApp = "talnerel";

        /// <summary>Nome da pasta de dados do app.</summary>
        public const string PastaDados = "TalneRel";

        public const string ServidorLicencas = "https://servidor-app.example";
    }

    /// <summary>
    /// Resultado de uma exclusão.
    /// Ok       = executada.
    /// Cancelado= o usuário desistiu.
    /// Erro     = tentou e falhou.
    /// </summary>
    public enum ResultadoLixeira { Ok, Cancelado, Erro }
}
