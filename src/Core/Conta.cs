/*
 * Keeps the account's e-mail, nickname and start date as key=value lines in a UTF-8 text file
 * under the roaming AppData folder. Carregar turns a disabled, missing, invalid or unreadable file
 * into null. Salvar and Esquecer swallow file errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TalneRel.Core
{
    public sealed class Conta
    {
        private static readonly string Pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalneRel");
        private static readonly string Arquivo = Path.Combine(Pasta, "conta.txt");

        public string Email { get; private set; }
        public string Apelido { get; set; }
        public DateTime Desde { get; private set; }

        public static Conta Carregar(bool persistir)
        {
            if (!persistir || !File.Exists(Arquivo)) return null;
            try
            {
                var dados = new Dictionary<string, string>();
                // Only the first '=' splits, so values may contain '='. Lines without one, or
                // starting with one, are skipped, and a repeated key keeps its last value.
                foreach (var linha in File.ReadAllLines(Arquivo, Encoding.UTF8))
                {
                    int i = linha.IndexOf('=');
                    if (i > 0) dados[linha.Substring(0, i)] = linha.Substring(i + 1);
                }
                string email, apelido, desde;
                if (!dados.TryGetValue("email", out email) || !EmailValido(email)) return null;
                dados.TryGetValue("apelido", out apelido);
                // A missing or unparseable date falls back to now; RoundtripKind reads back the
                // "o" format Salvar writes.
                if (!dados.TryGetValue("desde", out desde) || !DateTime.TryParse(desde, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var quando))
                    quando = DateTime.Now;
                return new Conta
                {
                    Email = email,
                    Apelido = string.IsNullOrWhiteSpace(apelido) ? ApelidoPadrao : apelido,
                    Desde = quando
                };
            }
            catch { return null; }
        }

        public static string ApelidoPadrao { get { return Environment.UserName; } }

        public static bool EmailValido(string email)
        {
            return !string.IsNullOrWhiteSpace(email) && Regex.IsMatch(email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$");
        }

        public static string Validar(string email)
        {
            return EmailValido(email) ? null : "Digite o e-mail que você usou na compra.";
        }

        /// <summary>
        /// Stores the e-mail trimmed and lower-cased; a blank nickname falls back to the current
        /// user name.
        /// </summary>
        public static Conta Criar(string email, string apelido)
        {
            return new Conta
            {
                Email = email.Trim().ToLowerInvariant(),
                Apelido = string.IsNullOrWhiteSpace(apelido) ? ApelidoPadrao : apelido.Trim(),
                Desde = DateTime.Now
            };
        }

        public void Salvar()
        {
            try
            {
                Directory.CreateDirectory(Pasta);
                // Line breaks are stripped from the nickname so it stays on its own key=value
                // line.
                File.WriteAllLines(Arquivo, new[]
                {
                    "email=" + Email,
                    "apelido=" + (Apelido ?? "").Replace("\r", "").Replace("\n", ""),
                    "desde=" + Desde.ToString("o", CultureInfo.InvariantCulture)
                }, Encoding.UTF8);
            }
            catch { }
        }

        public static void Esquecer()
        {
            try { if (File.Exists(Arquivo)) File.Delete(Arquivo); }
            catch { }
        }
    }
}
