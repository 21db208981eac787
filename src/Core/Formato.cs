/*
 * Turns sizes, counts, fractions, ages, dates and durations into Brazilian Portuguese display
 * strings. Every numeric or date format goes through the shared pt-BR culture, so decimals use a
 * comma.
 */
using System;
using System.Globalization;

namespace TalneRel.Core
{
    /// <summary>
    /// Formatação de números, datas e tamanhos.
    /// Tudo em português do Brasil.
    /// </summary>
    public static class Formato
    {
        private static readonly CultureInfo Br = new CultureInfo("pt-BR");

        public static string Bytes(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            var un = new[] { "KB", "MB", "GB", "TB" };
            double v = bytes;
            int i = -1;
            // Divides by 1024 until the value is under 1024 or the unit reaches TB. For example,
            // 1,536,000 bytes becomes 1500 KB, then 1.46 MB.
            do { v /= 1024; i++; } while (v >= 1024 && i < un.Length - 1);
            // Fewer decimals as the value grows: 1.46 gives "1,46 MB".
            var f = v >= 100 ? v.ToString("0", Br) : v >= 10 ? v.ToString("0.0", Br) : v.ToString("0.00", Br);
            return f + " " + un[i];
        }

        /// <summary>Separador de milhar do Brasil: ponto.</summary>
        public static string Numero(long n) => n.ToString("N0", Br);

        public static string Percentual(double fracao)
        {
            var p = fracao * 100;
            // Tiny positive shares read "<0,1" instead of rounding to zero. For example, 0.0004
            // gives 0.04, which shows as "<0,1%".
            var txt = p > 0 && p < 0.1 ? "<0,1" : p.ToString(p >= 10 ? "0" : "0.0", Br);
            return txt + "%";
        }

        /// <summary>"há 3 meses" / "há 1 ano e 2 meses". Nunca mostra hora.</summary>
        public static string Ha(DateTime data)
        {
            if (data == DateTime.MinValue) return "data desconhecida";
            // A future date gives negative days, which falls into "hoje".
            var d = DateTime.Now - data;

            if (d.TotalDays < 1) return "hoje";
            if (d.TotalDays < 2) return "ontem";
            if (d.TotalDays < 31) return "há " + (int)d.TotalDays + " dias";

            int meses = (int)(d.TotalDays / 30.44);
            if (meses < 12) return "há " + meses + (meses == 1 ? " mês" : " meses");

            int anos = (int)(d.TotalDays / 365.25);
            // Months left after whole years: 430 days gives 1 year, and (430 − 365.25) / 30.44 =
            // 2.1, so "há 1 ano e 2 meses".
            int resto = (int)((d.TotalDays - anos * 365.25) / 30.44);
            var ano = anos == 1 ? "há 1 ano" : "há " + anos + " anos";
            return resto == 0 ? ano : ano + (resto == 1 ? " e 1 mês" : " e " + resto + " meses");
        }

        public static string MesAno(DateTime data)
        {
            if (data == DateTime.MinValue) return "—";
            var s = data.ToString("MMM'/'yyyy", Br);
            return s.Replace(".", ""); // "set./2026" sai "set/2026"
        }

        public static string Data(DateTime data)
            => data == DateTime.MinValue ? "—" : data.ToString("dd/MM/yyyy", Br);

        public static string Duracao(TimeSpan t)
        {
            if (t.TotalSeconds < 60) return t.TotalSeconds.ToString("0.0", Br) + " s";
            // 125.7 s gives "2 min 5 s".
            return (int)t.TotalMinutes + " min " + t.Seconds + " s";
        }
    }
}
