namespace TalneRel
{
    /// <summary>As telas do programa.</summary>
    public enum Pagina { Discos, Explorar, Maiores, Antigos, Lixeira }
}
