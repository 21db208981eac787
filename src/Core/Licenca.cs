using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TalneRel.Core
{
    /// <summary>
    /// Licença do TalneRel: vincula um e-mail a UM computador.
    ///
    /// O desenho:
    ///   • A assinatura é conferida AQUI, offline. Sem internet o programa continua abrindo.
    ///   • Ativar, transferir e conferir passam pelo servidor.
    ///   • O que fica guardado localmente passa SEMPRE pela assinatura: editar o arquivo
    ///     invalida a licença.
    /// </summary>
    public static class Licenca
    {
        private const string ChaveX = "UMMstEeHfpY5Zf4rZK9IA3BcrusB3i3qGXJMfZC8GQM=";
        private const string ChaveY = "uX+dsJtjkeiZupr/MyH0+N2FMf8vPkyB28rv+0j31Sg=";

        private static readonly string Arquivo = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalneRel", "licenca.txt");

        private static string _maquina;

        /// <summary>
        /// Qual servidor de licenças a gente chama. A variável de ambiente troca o endereço.
        /// </summary>
        public static string Servidor
        {
            get
            {
                var v = Environment.GetEnvironmentVariable("TALNEREL_SERVIDOR")
                    ?? Environment.GetEnvironmentVariable("FPSUP_SERVIDOR");
                // A trailing slash is removed so that Servidor + rota does not produce "//".
                return (string.IsNullOrWhiteSpace(v) ? "https://licencas.example" : v).TrimEnd('/');
            }
        }

        /// <summary>A impressão digital desta máquina.</summary>
        public static string Maquina
        {
            get
            {
                // The fingerprint is computed once per process and cached. Later changes to WMI or
                // the registry are not seen until a restart.
                if (_maquina != null) return _maquina;
                var partes = new List<string>
                {
                    Wmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID"),
                    Wmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber"),
                    Wmi("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber"),
                    Wmi("SELECT ProcessorId FROM Win32_Processor", "ProcessorId"),
                }.Where(Util).ToList();

                // The registry MachineGuid is added only when fewer than two WMI parts are usable.
                // Adding it changes the fingerprint, so the licence is tied to that set of parts.
                if (partes.Count < 2)
                {
                    try
                    {
                        using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                            .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                            partes.Add("guid:" + (k?.GetValue("MachineGuid") as string));
                    }
                    catch { /* sem registro, fica com o WMI mesmo */ }
                }

                using (var sha = SHA256.Create())
                {
                    // The parts are joined in a fixed order and upper-cased before hashing.
                    // Changing the order, the prefix or the case changes every machine's
                    // fingerprint and invalidates all stored licences.
                    var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(
                        "FPSUP-maquina|" + string.Join("|", partes).ToUpperInvariant()));
                    _maquina = string.Concat(bytes.Select(b => b.ToString("x2")));
                }
                return _maquina;
            }
        }

        private static string Wmi(string consulta, string campo)
        {
            try
            {
                using (var b = new ManagementObjectSearcher(consulta))
                    foreach (ManagementObject o in b.Get())
                    {
                        var v = (o[campo] as string ?? "").Trim();
                        // Only the first instance with a non-empty value is used, with the field
                        // name as a prefix, for example "UUID:…".
                        if (v.Length > 0) return campo + ":" + v;
                    }
            }
            catch { /* WMI quebrado é raro; o registro entra de reforço */ }
            return "";
        }

        private static bool Util(string parte)
        {
            if (string.IsNullOrEmpty(parte)) return false;
            // The value is compared without its "campo:" prefix. Values shorter than 4 characters
            // are dropped.
            var v = parte.Substring(parte.IndexOf(':') + 1).ToUpperInvariant();
            if (v.Length < 4) return false;
            if (new[] { "TO BE FILLED BY O.E.M.", "DEFAULT STRING", "NONE", "SYSTEM SERIAL NUMBER",
                        "NOT APPLICABLE", "NOT SPECIFIED", "BASE BOARD SERIAL NUMBER",
                        "0123456789", "INVALID" }.Contains(v)) return false;
            // A value made of a single repeated character, ignoring hyphens, is rejected.
            return v.Replace("-", "").Distinct().Count() > 1;
        }

        // ------------------------------------------------------------------ servidor

        /// <summary>O que o servidor respondeu, já traduzido para o que a janela precisa.</summary>
        public sealed class Resposta
        {
            public bool Ok;
            public string Erro;              // null quando Ok
            public string Mensagem;          // já em português, pronta para mostrar
            public bool PodeTransferir;      // deu certo, mas outro computador usa a licença
            public DateTime? ProximaTroca;   // quando libera uma nova troca (null = agora)
        }

        /// <summary>Vincula ou devolve a licença de um e-mail neste computador. Tem que estar online.</summary>
        public static Resposta Ativar(string email, bool transferir)
            => Chamar(transferir ? "/transferir" : "/ativar", email);

        /// <summary>Confere a licença deste computador contra o servidor (renova a assinatura guardada).</summary>
        public static Resposta Conferir(string email)
            => Chamar("/conferir", email);

        [DataContract]
        private sealed class Pedido
        {
            [DataMember(Name = "email")]    public string Email;
            [DataMember(Name = "maquina")]  public string Maquina;
            [DataMember(Name = "nomePc")]   public string NomePc;
            [DataMember(Name = "app")]      public string App;
        }

        [DataContract]
        private sealed class RespostaServidor
        {
            [DataMember(Name = "ok")]             public bool Ok;
            [DataMember(Name = "erro")]           public string Erro;
            [DataMember(Name = "mensagem")]       public string Mensagem;
            [DataMember(Name = "podeTransferir")] public bool PodeTransferir;
            [DataMember(Name = "proximaTroca")]   public string ProximaTroca; // ISO, vem em texto
            [DataMember(Name = "licenca")]        public string Licenca;      // "dados.assinatura"
        }

        private static string ParaJson<T>(T obj)
        {
            using (var m = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(m, obj);
                return Encoding.UTF8.GetString(m.ToArray());
            }
        }

        private static T DeJson<T>(string texto)
        {
            using (var m = new MemoryStream(Encoding.UTF8.GetBytes(texto)))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(m);
        }

        private static Resposta Chamar(string rota, string email)
        {
            var corpo = ParaJson(new Pedido
            {
                Email = email.Trim().ToLowerInvariant(),
                Maquina = Maquina,
                NomePc = Environment.MachineName,
                App = "talnerel",
            });

            string json;
            try
            {
                // Enables TLS 1.2 on top of the protocols already enabled, without removing any of
                // them.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create(Servidor + rota);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.UserAgent = "TalneRel/1.0";
                // The timeout is 15 s. When it expires, the generic catch below returns the "rede"
                // error.
                req.Timeout = 15000;
                var bytes = Encoding.UTF8.GetBytes(corpo);
                using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                json = Ler(req);
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // 4xx/5xx ainda trazem a mensagem em português, que é o que interessa.
                using (var erroResp = (HttpWebResponse)ex.Response)
                using (var r = new StreamReader(erroResp.GetResponseStream(), Encoding.UTF8))
                    json = r.ReadToEnd();
            }
            catch
            {
                return new Resposta
                {
                    Erro = "rede",
                    Mensagem = "Não conseguimos falar com o servidor de licenças. Confira sua internet e tente de novo.",
                };
            }

            RespostaServidor r2;
            try { r2 = DeJson<RespostaServidor>(json); }
            catch
            {
                return new Resposta
                {
                    Erro = "interno",
                    Mensagem = "Resposta inesperada do servidor de licenças. Tente de novo em instantes.",
                };
            }

            var resp = new Resposta
            {
                Ok = r2.Ok, Erro = r2.Erro, Mensagem = r2.Mensagem, PodeTransferir = r2.PodeTransferir,
            };
            // The date comes as ISO text. RoundtripKind keeps its UTC or offset so that
            // ToLocalTime converts it correctly. Text that cannot be parsed leaves ProximaTroca
            // null.
            if (r2.ProximaTroca != null
                && DateTime.TryParse(r2.ProximaTroca, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var pt))
                resp.ProximaTroca = pt.ToLocalTime();

            if (resp.Ok)
            {
                // Confere DE NOVO a resposta que veio pela rede. Se alguém apontasse o
                // TALNEREL_SERVIDOR para um servidor falso, ele poderia devolver "ok" sem
                // assinatura válida; a chave pública aqui é o que barra isso.
                string lic = r2.Licenca;
                if (lic == null || !Conferir(lic, email, out _, out _))
                    return new Resposta
                    {
                        Erro = "interno",
                        Mensagem = "A licença recebida não passou na conferência. Tente de novo ou fale com o suporte.",
                    };
                // Only a licence that passed Conferir is saved, and saving it resets "visto" to
                // now.
                Salvar(lic);
            }
            else if (resp.Erro == "revogada" || resp.Erro == "outro_pc" || resp.Erro == "troca_cedo")
            {
                // These three errors delete the local file, so an offline start will no longer
                // accept the old licence.
                Esquecer(); // o que estava no disco não vale mais para este e-mail
            }

            // If the server gave no message, a generic one that includes the error code is used,
            // so the window always has text to show.
            if (string.IsNullOrEmpty(resp.Mensagem) && !resp.Ok)
                resp.Mensagem = "Não foi possível confirmar a licença (" + (resp.Erro ?? "erro") + ").";
            return resp;
        }

        private static string Ler(HttpWebRequest req)
        {
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return r.ReadToEnd();
        }

        // ------------------------------------------------------------------ estado local

        public enum Estado { Valida, Expirada, Ausente }

        /// <summary>
        /// Estado da licença guardada LOCALMENTE, conferida offline. O relógio só anda para
        /// frente: o maior horário já visto fica guardado no arquivo.
        /// </summary>
        public static Estado EstadoLocal(string email, out DateTime emitida)
        {
            emitida = DateTime.MinValue;
            string lic, visto;
            if (!LerArquivo(out lic, out visto)) return Estado.Ausente;

            DateTime expira;
            // A failed signature, e-mail or machine check gives Ausente rather than Expirada, so
            // an edited file is treated as if there were no licence at all.
            if (!Conferir(lic, email, out expira, out emitida)) return Estado.Ausente; // adulterada

            long vistoMax;
            // A clock more than an hour (3600 s) behind the latest time ever recorded counts as
            // expired. Small clock drift passes, but a clock wound back to before expiry does not.
            if (long.TryParse(visto, out vistoMax) && Agora() < vistoMax - 3600) return Estado.Expirada; // relógio voltou
            if (DateTime.UtcNow > expira) return Estado.Expirada;

            Registrar(lic); // aproveita que o arquivo está aberto para andar o relógio
            return Estado.Valida;
        }

        /// <summary>
        /// The check order matters. The signature is verified over the exact ASCII text of the
        /// first part before any of it is decoded, so no field is trusted until the signature
        /// passes.
        /// </summary>
        private static bool Conferir(string licenca, string email, out DateTime expira, out DateTime emitida)
        {
            expira = emitida = DateTime.MinValue;
            try
            {
                // The format is "dados.assinatura", both in base64url. Any other number of dots is
                // rejected.
                var pedacos = licenca.Split('.');
                if (pedacos.Length != 2) return false;
                var assinatura = DeBase64Url(pedacos[1]);

                using (var ecdsa = new ECDsaCng(CngKey.Import(BlobPublico(),
                    CngKeyBlobFormat.EccPublicBlob)))
                    if (!ecdsa.VerifyData(Encoding.ASCII.GetBytes(pedacos[0]), assinatura, HashAlgorithmName.SHA256))
                        return false;

                var d = DeJson<DadosLicenca>(Encoding.UTF8.GetString(DeBase64Url(pedacos[0])));
                // V must be exactly 2 and App must be "talnerel". A licence signed for another
                // version or app fails even if its signature is valid.
                if (d.V != 2 || !string.Equals(d.App, "talnerel", StringComparison.Ordinal)) return false;
                // The e-mail is normalised here the same way Chamar sends it (trimmed and
                // lower-case), so a difference only in case or spaces still matches.
                if (!string.Equals(d.Email, email.Trim().ToLowerInvariant(), StringComparison.Ordinal)) return false;
                // This ties the licence to this PC. If the hardware fingerprint changes, the
                // stored licence stops being valid.
                if (!string.Equals(d.Maquina, Maquina, StringComparison.Ordinal)) return false;

                // Both times are Unix seconds from the signed data. For example, 1700000000
                // becomes a UTC DateTime.
                expira = DateTimeOffset.FromUnixTimeSeconds(d.Expira).UtcDateTime;
                emitida = DateTimeOffset.FromUnixTimeSeconds(d.Emitido).UtcDateTime;
                return true;
            }
            catch { return false; }
        }

        [DataContract]
        private sealed class DadosLicenca
        {
            [DataMember(Name = "v")]      public int V;
            [DataMember(Name = "app")]    public string App;
            [DataMember(Name = "conta")]  public string Email;
            [DataMember(Name = "pc")]     public string Maquina;
            [DataMember(Name = "emitido")] public long Emitido;
            [DataMember(Name = "expira")]  public long Expira;
        }

        /// <summary>
        /// Builds a CNG public ECC blob of 72 bytes: the magic number at offset 0, the key length
        /// 32 at offset 4, X at 8..39 and Y at 40..71. Each coordinate must decode to exactly 32
        /// bytes.
        /// </summary>
        private static byte[] BlobPublico()
        {
            var x = Convert.FromBase64String(ChaveX);
            var y = Convert.FromBase64String(ChaveY);
            var blob = new byte[72];
            BitConverter.GetBytes(0x31534345).CopyTo(blob, 0); // "ECS1"
            BitConverter.GetBytes(32).CopyTo(blob, 4);
            x.CopyTo(blob, 8);
            y.CopyTo(blob, 40);
            return blob;
        }

        private static byte[] DeBase64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // Restores the padding that base64url drops. A length of 10 gets (4 - 2) % 4 = 2 '='
            // characters, and a length of 12 gets 0.
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }

        private static long Agora() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private static bool LerArquivo(out string licenca, out string visto)
        {
            licenca = visto = null;
            try
            {
                if (!File.Exists(Arquivo)) return false;
                foreach (var l in File.ReadAllLines(Arquivo, Encoding.UTF8))
                {
                    if (l.StartsWith("licenca=")) licenca = l.Substring(8);
                    else if (l.StartsWith("visto=")) visto = l.Substring(6);
                }
                // The file counts as present only if it has a non-empty "licenca=" line. A "visto"
                // line on its own is not enough.
                return !string.IsNullOrEmpty(licenca);
            }
            catch { return false; }
        }

        private static void Salvar(string licenca)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Arquivo));
                // Writes the whole file again with two lines, the licence and the current Unix
                // time. Any earlier "visto" is replaced.
                File.WriteAllLines(Arquivo,
                    new[] { "licenca=" + licenca, "visto=" + Agora().ToString(CultureInfo.InvariantCulture) },
                    Encoding.UTF8);
            }
            catch { /* sem licença gravada o programa só pede de novo, é o pior caso */ }
        }

        /// <summary>
        /// Rewrites the file only when the current time is past the stored "visto". This way the
        /// recorded maximum only moves forward.
        /// </summary>
        private static void Registrar(string licenca)
        {
            string l, v;
            long max;
            // If "visto" is missing or unreadable, the file is rewritten with the current time.
            if (LerArquivo(out l, out v) && long.TryParse(v, out max) && Agora() <= max) return;
            Salvar(licenca);
        }

        /// <summary>Esquece a licença deste computador (o programa volta a pedir o e-mail).</summary>
        public static void Esquecer()
        {
            try { if (File.Exists(Arquivo)) File.Delete(Arquivo); }
            catch { /* sem arquivo, nada a esquecer */ }
        }
    }
}
