/*
 * Describes one drive; Usado is Total minus Livre, so 500 total and 120 free give 380.
 */
namespace TalneRel.Core
{
    public sealed class InfoDisco
    {
        public string Letra;
        public string Raiz;
        public string Rotulo;
        public string Tipo = "";
        public string Formato;
        public long Total;
        public long Livre;
        public bool Removivel;
        public bool DoSistema;
        public bool Mecanico;
        public long Usado { get { return Total - Livre; } }
    }
}
