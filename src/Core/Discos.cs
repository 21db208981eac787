using System;
using System.Collections.Generic;
using System.IO;
using System.Management;

namespace TalneRel.Core
{
    /// <summary>
    /// Lendo os discos do computador.
    ///
    /// DriveInfo é API nativa do .NET — não chama cmd nem powershell, então não abre janela.
    /// O WMI entra só para descobrir o que é SSD e o que é HD.
    /// </summary>
    public static class Discos
    {
        public static List<InfoDisco> Listar()
        {
            var sistema = Protecao.PastaDoSistema; // "C:\"

            var discos = new List<InfoDisco>();
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    // CD, rede e mapeamento de rede são fora: limpeza de temporário não é feita para eles.
                    if (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable) continue;
                    // A drive that is not ready, such as an empty card reader, reports no size and
                    // would throw. It is skipped here.
                    if (!d.IsReady || d.TotalSize <= 0) continue;

                    discos.Add(new InfoDisco
                    {
                        Letra = d.Name.TrimEnd('\\'),
                        Raiz = d.Name,
                        Rotulo = d.VolumeLabel,
                        Formato = d.DriveFormat,
                        Total = d.TotalSize,
                        Livre = d.TotalFreeSpace,
                        Removivel = d.DriveType == DriveType.Removable,
                        DoSistema = string.Equals(d.Name, sistema, StringComparison.OrdinalIgnoreCase),
                    });
                }
                catch { /* disco que não responde não é motivo para nada */ }
            }
            return discos;
        }

        /// <summary>
        /// Descobre, pelo WMI do armazenamento, se cada letra é SSD ou HD.
        /// Se falhar — VM, USB esquisito, permissão —, o disco segue sem o tipo.
        /// </summary>
        public static void PreencherTipos(IList<InfoDisco> discos)
        {
            try
            {
                var letraParaDisco = new Dictionary<char, string>();
                using (var s = new ManagementObjectSearcher(
                    @"root\Microsoft\Windows\Storage", "SELECT DriveLetter, DiskNumber FROM MSFT_Partition"))
                {
                    foreach (ManagementObject p in s.Get())
                    {
                        var letra = p["DriveLetter"];
                        if (letra == null) continue;
                        var c = Convert.ToChar(letra);
                        // A DriveLetter of '\0' means the partition has no letter and is skipped.
                        // A later partition with the same letter overwrites the earlier one.
                        if (c != '\0') letraParaDisco[char.ToUpperInvariant(c)] = Convert.ToString(p["DiskNumber"]);
                    }
                }

                var discoParaMidia = new Dictionary<string, Tuple<int, int>>(); // (MediaType, BusType)
                using (var s = new ManagementObjectSearcher(
                    @"root\Microsoft\Windows\Storage", "SELECT DeviceId, MediaType, BusType FROM MSFT_PhysicalDisk"))
                {
                    foreach (ManagementObject d in s.Get())
                        discoParaMidia[Convert.ToString(d["DeviceId"])] =
                            Tuple.Create(Convert.ToInt32(d["MediaType"]), Convert.ToInt32(d["BusType"]));
                }

                foreach (var disco in discos)
                {
                    // Disks are matched by drive letter in upper case. A disk with no letter or no
                    // physical disk found keeps Tipo null.
                    if (!letraParaDisco.TryGetValue(char.ToUpperInvariant(disco.Letra[0]), out var n)) continue;
                    if (!discoParaMidia.TryGetValue(n, out var m)) continue;

                    var midia = m.Item1; var bus = m.Item2;
                    // Mecanico is set only for disks found through WMI. In the code's mapping,
                    // media 3 means spinning disk and media 4 means SSD.
                    disco.Mecanico = midia == 3;
                    // Bus type takes priority: 17 is treated as NVMe and 7 as USB. Only the other
                    // buses fall back to the media type.
                    if (bus == 17)      disco.Tipo = "SSD NVMe";
                    else if (bus == 7)  disco.Tipo = midia == 4 ? "SSD USB" : "USB";
                    else if (midia == 4) disco.Tipo = "SSD";
                    else if (midia == 3) disco.Tipo = "HD";
                }
            }
            catch { /* sem a API de armazenamento: segue sem o tipo */ }
        }
    }
}
