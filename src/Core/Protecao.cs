/*
 * Decides, from a node's position below the scan root and its attributes, whether it belongs to
 * the operating system or to installed programs. Each check rebuilds the chain of names from the
 * node up to, but not including, the root node. It then matches the first levels of that chain
 * against fixed name sets, using case-insensitive comparison. Motivo returns a reason text or
 * null, and Protegido turns that into a flag. EhRecipiente separately recognises the root, the
 * Users folder, profiles and standard profile folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TalneRel.Core
{
    public static class Protecao
    {
        /// <summary>
        /// These names are matched only against the first folder below the root, so everything
        /// beneath one of them shares its reason: Program Files\App\y.dll gives "Programas
        /// instalados".
        /// </summary>
        private static readonly Dictionary<string, string> NaRaiz = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Windows"] = "Pasta do Windows",
            ["Program Files"] = "Programas instalados",
            ["Program Files (x86)"] = "Programas instalados",
            ["ProgramData"] = "Dados dos programas instalados",
            ["System Volume Information"] = "Pontos de restauração do Windows",
            ["$Recycle.Bin"] = "Lixeira",
            ["Recovery"] = "Recuperação do Windows",
            ["Boot"] = "Inicialização do Windows",
            ["EFI"] = "Inicialização do Windows",
            ["$WinREAgent"] = "Recuperação do Windows",
            ["$Windows.~BT"] = "Atualização do Windows",
            ["$Windows.~WS"] = "Atualização do Windows",
            ["$SysReset"] = "Restauração do Windows",
            ["$GetCurrent"] = "Atualização do Windows",
            ["Config.Msi"] = "Instalações em andamento",
            ["PerfLogs"] = "Relatórios do Windows",
            ["WindowsApps"] = "Apps da Microsoft Store",
            ["WpSystem"] = "Apps da Microsoft Store",
            ["WUDownloadCache"] = "Atualização do Windows",
            ["MSOCache"] = "Instalação do Office",
            ["OneDriveTemp"] = "OneDrive",
        };

        private static readonly HashSet<string> PerfisDoSistema = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Default", "Default User", "All Users", "defaultuser0", "WsiAccount",
        };

        private static readonly HashSet<string> PastasDoPerfil = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Desktop", "Documents", "Downloads", "Pictures", "Videos", "Music", "Saved Games", "Favorites",
            "Contacts", "Links", "Searches", "3D Objects", "Área de Trabalho", "Documentos", "Imagens",
            "Vídeos", "Músicas",
        };

        /// <summary>
        /// Example: Users\Public\Documents builds [Users, Public, Documents], and a known folder
        /// name at the third level returns true. Users and Users\Public return true through the
        /// two-level check, while anything one level deeper returns false.
        /// </summary>
        public static bool EhRecipiente(NoPasta p)
        {
            if (p.Pai == null) return true;

            var caminho = new List<string>();
            for (No atual = p; atual.Pai != null; atual = atual.Pai) caminho.Insert(0, atual.Nome);

            if (!caminho[0].Equals("Users", StringComparison.OrdinalIgnoreCase)) return false;
            if (caminho.Count <= 2) return true;

            return caminho.Count == 3 &&
                (PastasDoPerfil.Contains(caminho[2]) || caminho[2].StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase));
        }

        public static string Motivo(No no)
        {
            if (no.Pai == null) return "Raiz do disco";

            // Attribute checks come first, so a system-flagged file is reported wherever it is. A
            // folder needs both the hidden and the system flags.
            if (!no.EhPasta && no.DeSistema) return "Arquivo do Windows";
            if (no.EhPasta && no.Oculto && no.DeSistema) return "Pasta do Windows";

            var caminho = new List<string>();
            for (No atual = no; atual.Pai != null; atual = atual.Pai) caminho.Insert(0, atual.Nome);

            if (NaRaiz.TryGetValue(caminho[0], out var naRaiz)) return naRaiz;

            if (caminho[0].Equals("Users", StringComparison.OrdinalIgnoreCase) && caminho.Count >= 2)
            {
                // Under Users, system profiles cover their whole subtree. AppData, dot-folders and
                // ntuser files are caught only at the third level, directly inside a profile.
                if (PerfisDoSistema.Contains(caminho[1])) return "Perfil do Windows";

                if (caminho.Count >= 3)
                {
                    var filho = caminho[2];

                    if (filho.Equals("AppData", StringComparison.OrdinalIgnoreCase)) return "Configurações dos programas (AppData)";
                    if (filho.StartsWith(".")) return "Configurações dos programas";

                    if (caminho.Count == 3 && !no.EhPasta &&
                        filho.StartsWith("ntuser", StringComparison.OrdinalIgnoreCase)) return "Arquivo do Windows";
                }
            }

            return null;  // sem prova, não opino
        }

        public static bool Protegido(No no) => Motivo(no) != null;

        /// Pasta \Windows da raiz. Não vai por nome de sistema, que pegaria uma pasta
        /// "Windows" qualquer no meio do perfil.
        public static bool EhPastaWindows(No no)
        {
            // Pai.Pai == null puts the folder directly below the scan root.
            return no.EhPasta && no.Pai != null && no.Pai.Pai == null &&
                no.Nome.Equals("Windows", StringComparison.OrdinalIgnoreCase);
        }

        /// Raiz do disco do sistema.
        public static string PastaDoSistema => Path.GetPathRoot(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows));
    }
}
