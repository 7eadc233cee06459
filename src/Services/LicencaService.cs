using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BelvaTia.Models;

namespace BelvaTia.Services
{
    public static class LicencaService
    {
        private static readonly string AppDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelvaTia");
        private static readonly string LicencaFilePath = Path.Combine(AppDataFolder, "licenca.json");
        private static readonly string ConfigFilePath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "Config", "belvatia.json");
        // Relógio "pegajoso": guarda o horário mais alto já observado pelo app. Se o
        // relógio do Windows for colocado para trás, o app nunca o enxerga.
        private static readonly string ArqRelogio = Path.Combine(AppDataFolder, "relogio.dat");
        private static DateTime _marcaRelogio = DateTime.MinValue;

        // Cache da leitura da licença (evita re-ler o JSON e re-verificar a assinatura a cada consulta).
        // Invalidado quando o arquivo muda (data de gravação) ou quando gravamos/removemos.
        private static (DateTime ultimaEscrita, string chave, JObject doc)? _licCache;
        private static readonly object _travaLic = new object();

        // Simulação para teste do lado do cliente (build DEBUG): força o estado da licença.
        // Valores: "" (normal), "sem" (sem licença), "vencida", "cancelada". Nunca em produção.
        public static string Simulacao { get; private set; } = "";
        public static bool Simulando => Simulacao.Length > 0;

        /// <summary>
        /// Calls are removed from builds without DEBUG, so Simulacao stays "" there. Unknown modes
        /// reset to normal.
        /// </summary>
        [Conditional("DEBUG")]
        public static void DefinirSimulacao(string? modo)
        {
            var m = (modo ?? "").Trim().ToLowerInvariant();
            Simulacao = m is "sem" or "vencida" or "cancelada" ? m : "";
        }

        /// <summary>
        /// "sem" falls through to null, which means no licence.
        /// </summary>
        private static LicencaInfo? LicencaSimulada() => Simulacao switch
        {
            "vencida" => new LicencaInfo { Chave = "ZTX-SIMU-LADA-VENC-IDA0", Plano = "mensal",
                Maquina = GetMachineId(), Expira = DateTime.UtcNow.AddDays(-3), DiasRestantes = 0, Ativa = false },
            "cancelada" => new LicencaInfo { Chave = "ZTX-SIMU-LADA-CANC-ELAD", Plano = "mensal",
                Maquina = GetMachineId(), Expira = DateTime.UtcNow.AddDays(20), DiasRestantes = 0,
                Ativa = false, Revogada = true },
            _ => null
        };

        // ------------------------------------------------------------------
        // Identificador desta máquina (formato ZT-XXXX-XXXX-XXXX-XXXX)
        // ------------------------------------------------------------------
        public static string GetMachineId()
        {
            if (_machineId != null) return _machineId;
            try
            {
                string machineGuid = GetMachineGuid();
                string productUuid = GetProductUuid();
                // "-" holds the place of a missing source, so a missing GUID and a missing UUID
                // give different inputs.
                var partes = new List<string> {
                    machineGuid.Length > 0 ? machineGuid : "-",
                    productUuid.Length > 0 ? productUuid : "-"
                };
                // The machine name is mixed in only when both hardware sources are empty.
                if (machineGuid.Length == 0 && productUuid.Length == 0)
                    partes.Add(Environment.MachineName);

                // Uppercasing keeps differences in letter case from the sources from changing the
                // ID.
                string raw = string.Join("|", partes).ToUpperInvariant();
                byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
                // Only the first 8 bytes are used. They give 16 hex characters, split into four
                // groups of 4.
                string hex = Convert.ToHexString(hash, 0, 8);
                _machineId = $"ZT-{hex.Substring(0, 4)}-{hex.Substring(4, 4)}-{hex.Substring(8, 4)}-{hex.Substring(12, 4)}";
                return _machineId;
            }
            catch (Exception)
            {
                // The fallback is not cached, so the next call tries the sources again.
                return "ZT-0000-0000-0000-0000";
            }
        }

        private static string GetMachineGuid()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid")?.ToString() ?? "";
            }
            catch
            {
                return "";
            }
        }

        private static string GetProductUuid()
        {
            try
            {
#pragma warning disable CA1416 // Só existe no Windows — o app não roda em outro SO.
                using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
                // Only the first row returned is used.
                foreach (ManagementObject item in searcher.Get())
                    return item["UUID"]?.ToString() ?? "";
#pragma warning restore CA1416
            }
            catch
            {
                // ignore
            }
            return "";
        }

        // ------------------------------------------------------------------
        // Verificação ECDSA P-256
        // ------------------------------------------------------------------
        public static bool VerifySignature(string x, string y, string payload, string signature)
        {
            try
            {
                var ecp = new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = Base64UrlDecode(x), Y = Base64UrlDecode(y) }
                };
                using var ecdsa = ECDsa.Create(ecp);
                // The signature covers the base64url text of the payload as sent, not the decoded
                // JSON. That is why the payload is decoded only after it verifies.
                byte[] data = Encoding.ASCII.GetBytes(payload);
                byte[] sig = Base64UrlDecode(signature);
                return ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Abre um documento assinado (atestado / fatura): confere a assinatura ECDSA contra a chave pública
        /// embutida e devolve o conteúdo. Código inválido ou adulterado gera exceção.
        /// </summary>
        public static JObject LerDocumentoAssinado(string documento)
        {
            var (pubX, pubY) = GetPublicKey();
            if (string.IsNullOrEmpty(pubX) || string.IsNullOrEmpty(pubY))
            {
                throw new InvalidOperationException("Chave pública não configurada (Config\\belvatia.json). Abra o SymeBex-Admin → CHAVES DO PRODUTO e grave a chave pública no Config.");
            }
            string[] parts = (documento ?? "").Trim().Split('.');
            if (parts.Length != 2)
            {
                throw new InvalidOperationException("Código de ativação inválido. Use o botão CARREGAR ARQUIVO para abrir o arquivo .zarklic, ou cole o código completo (texto longo) no campo.");
            }
            if (!VerifySignature(pubX, pubY, parts[0], parts[1]))
            {
                throw new InvalidOperationException("O código de ativação não tem uma assinatura válida. Verifique se o arquivo está correto e não foi alterado.");
            }
            string payloadJson = Encoding.UTF8.GetString(Base64UrlDecode(parts[0]));
            // Datas SEMPRE como texto, para não depender do formato do Windows (ex.: "01/12/2027 05:06:24").
            using (var reader = new JsonTextReader(new StringReader(payloadJson)) { DateParseHandling = DateParseHandling.None })
                return JObject.Load(reader);
        }

        /// <summary>Lê datas como UTC. Aceita tanto fuso (ISO) quanto texto puro (presumido UTC).</summary>
        public static DateTime LerData(JToken t)
        {
            if (t == null) throw new InvalidOperationException("Documento sem data de validade.");
            if (t.Type == JTokenType.Date) return t.Value<DateTime>().ToUniversalTime();
            // Text without an offset is taken as UTC, and text with an offset is converted to UTC.
            return DateTime.Parse(t.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        public static DateTime LerDataOuPadrao(JToken? t, DateTime padrao = default)
        {
            try { return t == null ? padrao : LerData(t); }
            catch { return padrao; }
        }

        /// <summary>
        /// Data/hora atual em UTC, resistente a atrasar o relógio do Windows para pular o vencimento.
        /// A data nunca volta: a "marca" mais alta observada, guardada num arquivo do programa, é a base.
        /// </summary>
        public static DateTime AgoraUtc()
        {
            var agora = DateTime.UtcNow;                 // relógio do Windows
            try
            {
                if (_marcaRelogio == DateTime.MinValue && File.Exists(ArqRelogio))
                    if (DateTime.TryParse(File.ReadAllText(ArqRelogio).Trim(), CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var m))
                        _marcaRelogio = m;
                // The mark only moves forward. It is written to disk when the clock has moved at
                // least 60 minutes past the last value seen in memory, and always on the first
                // call, because the mark starts at MinValue. Example: with the mark at 10:00, a
                // call at 10:30 only updates memory, while a later call at 11:30 also writes the
                // file.
                if (agora > _marcaRelogio)               // tempo correndo normalmente: guarda a marca
                {
                    bool saltoGrande = (agora - _marcaRelogio).TotalMinutes >= 60;
                    _marcaRelogio = agora;
                    if (saltoGrande)                     // ~1x/hora grava a marca em disco
                    {
                        Directory.CreateDirectory(AppDataFolder);
                        File.WriteAllText(ArqRelogio, agora.ToString("O", CultureInfo.InvariantCulture));
                    }
                }
            }
            catch { }
            // When the Windows clock reads earlier than the mark, the mark is returned. Expiry and
            // remaining days therefore never grow back from moving the clock backwards.
            return agora > _marcaRelogio ? agora : _marcaRelogio;   // nunca retorna data de "ontem"
        }

        private static LicencaInfo ParaInfo(string chave, JObject d)
        {
            DateTime exp = LerData(d["exp"]);
            double diasRestantes = (exp - AgoraUtc()).TotalDays;
            bool revogada = RevogacaoService.EstaRevogada(chave);

            return new LicencaInfo
            {
                Chave = chave,
                Plano = d["plano"]?.ToString() ?? "",
                Expira = exp,
                DiasRestantes = revogada ? 0 : (int)Math.Max(0, Math.Ceiling(diasRestantes)),
                Ativa = diasRestantes > 0 && !revogada,
                Revogada = revogada,
                Maquina = d["maq"]?.ToString() ?? ""
            };
        }

        /// <summary>Abre o código de ativação (ou o arquivo .zarklic) e confere a assinatura, o tipo e o computador.</summary>
        private static JObject ConferirAtestado(string token)
        {
            JObject d = LerDocumentoAssinado(token);
            string tipo = d["tipo"]?.ToString() ?? "";
            // A stored licence may hold either document type. EnableOffline accepts only
            // "ativacao" for new activations.
            if (tipo != "licenca" && tipo != "ativacao")
            {
                throw new InvalidOperationException("Este código não é um atestado de licença do BelvaTia.");
            }
            // The machine ID comparison ignores letter case.
            if (!string.Equals(d["maq"]?.ToString(), GetMachineId(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Este código de ativação foi gerado para outro computador.\nID deste PC: {GetMachineId()}");
            }
            return d;
        }

        // ------------------------------------------------------------------
        // Licença local salva (%LOCALAPPDATA%/BelvaTia/licenca.json)
        // ------------------------------------------------------------------

        /// <summary>Lê e confere a licença do disco (com cache) e devolve o documento e a chave. Nulo = sem licença.</summary>
        private static (string chave, JObject doc)? LerLicencaConferida()
        {
            var fi = new FileInfo(LicencaFilePath);
            if (!fi.Exists)
            {
                lock (_travaLic) _licCache = null;
                return null;
            }
            var ultimaEscrita = fi.LastWriteTimeUtc;

            // The lock guards only the cache. Reading and verifying the file happen outside it, so
            // concurrent callers may both verify, and the last one stores the result.
            lock (_travaLic)
                if (_licCache is { } c && c.ultimaEscrita == ultimaEscrita)
                    return (c.chave, c.doc);
            var dados = JsonConvert.DeserializeObject<ArquivoLicenca>(File.ReadAllText(LicencaFilePath));
            if (dados == null || string.IsNullOrEmpty(dados.Chave) || string.IsNullOrEmpty(dados.Token))
                return null;
            // Exceptions from a tampered or foreign-machine file propagate to the callers, which
            // turn them into "no licence".
            var doc = ConferirAtestado(dados.Token);  // confere a assinatura AQUI (um atestado adulterado no disco não verifica)
            lock (_travaLic) _licCache = (ultimaEscrita, dados.Chave, doc);
            return (dados.Chave, doc);
        }

        public static LicencaInfo? GetLicencaLocal()
        {
            if (Simulando) return LicencaSimulada();
            try
            {
                var l = LerLicencaConferida();
                return l is { } v ? ParaInfo(v.chave, v.doc) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Documento da licença já conferido (para ler limites, etc.).</summary>
        public static JObject? GetDocumentoLocal()
        {
            // While simulating, no real document is exposed.
            if (Simulando) return null;
            try { return LerLicencaConferida()?.doc; }
            catch { return null; }
        }

        public static LicencaInfo SaveLicencaLocal(string chave, string token)
        {
            // The token is verified before anything is written, so a rejected code never replaces
            // the stored licence.
            JObject d = ConferirAtestado(token);
            Directory.CreateDirectory(AppDataFolder);
            var dados = new ArquivoLicenca { Chave = chave, Token = token };
            ArquivoUtil.GravarSeguro(LicencaFilePath, JsonConvert.SerializeObject(dados, Formatting.Indented));
            // This clears the cache even if the rewrite leaves the same write timestamp.
            lock (_travaLic) _licCache = null;        // recalcula na próxima leitura
            return ParaInfo(chave, d);
        }

        public static void RemoverLicencaLocal()
        {
            // Delete errors are ignored, but the cache is still cleared.
            try { if (File.Exists(LicencaFilePath)) File.Delete(LicencaFilePath); } catch { }
            lock (_travaLic) _licCache = null;
        }

        // ------------------------------------------------------------------
        // Ativação offline: recebe o atestado (string do formato payloadB64.assinaturaB64)
        // ------------------------------------------------------------------
        public static LicencaInfo EnableOffline(string codigo)
        {
            // All whitespace is removed so codes pasted with line breaks or spaces still split
            // into exactly two parts.
            string token = System.Text.RegularExpressions.Regex.Replace(codigo ?? "", @"\s", "");
            if (token.Length == 0)
            {
                throw new InvalidOperationException("Cole o código de ativação.");
            }

            // Quem cola a CHAVE (ZTB-.../ZTX-...) em vez do código de ativação:
            // explica o caminho correto.
            if (System.Text.RegularExpressions.Regex.IsMatch(token, "^ZT[BX]-[0-9A-Za-z-]+$"))
            {
                throw new InvalidOperationException("Você digitou a chave da assinatura, não o código de ativação. Use o botão CARREGAR ARQUIVO para abrir o arquivo .zarklic que você recebeu.");
            }

            JObject d = LerDocumentoAssinado(token);
            if ((d["tipo"]?.ToString() ?? "") != "ativacao")
            {
                throw new InvalidOperationException("Este código não é um código de ativação.");
            }
            if (!string.Equals(d["maq"]?.ToString(), GetMachineId(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Este código de ativação foi gerado para outro computador.\nID deste PC: {GetMachineId()}");
            }

            // A chave vem dentro do código; sem ela, vale como liberação direta.
            string? chaveDoc = d["chave"]?.ToString();
            // When the document carries no key, this literal is the key used for both the
            // revocation check and the stored file.
            string chave = !string.IsNullOrEmpty(chaveDoc) ? chaveDoc! : "LIBERACAO-DIRETA";

            // Revocation is checked before saving, so a cancelled key is never written locally.
            if (RevogacaoService.EstaRevogada(chave))
            {
                throw new InvalidOperationException("Esta licença foi cancelada pelo BelvaTia e não pode mais ser ativada. Fale com o suporte.");
            }

            return SaveLicencaLocal(chave, token);
        }

        /// <summary>
        /// Carrega o atestado de um arquivo .zarklic (texto do atestado). Confere a assinatura
        /// e o computador dentro de <see cref="EnableOffline"/>.
        /// </summary>
        public static LicencaInfo EnableFromFile(string filePath)
        {
            if (!File.Exists(filePath)) throw new FileNotFoundException("Arquivo não encontrado.", filePath);
            return EnableOffline(File.ReadAllText(filePath));
        }

        // ------------------------------------------------------------------
        // Chave pública de verificação: EMBUTIDA no executável (não dá para trocar o arquivo
        // do lado de fora, criar um par próprio e assinar licenças falsas).
        // ------------------------------------------------------------------
        private static string? _machineId;

        // Chave pública do BelvaTia (par P-256 próprio).
        private const string ChavePublicaX = "zCEI-oq6bg_Xm6Zt4DPtsm6YyrUteZHq5x5B0QCVgbI";
        private const string ChavePublicaY = "PQ8AYQSABrspM-YRnr-rZVbnxvBZ1fU54PF_2BJwmaI";
        private static (string x, string y) GetPublicKey() => (ChavePublicaX, ChavePublicaY);
        /// <summary>
        /// The config key is never used for verification, because GetPublicKey returns only the
        /// embedded constants. This only reports a config whose non-empty key differs from them. A
        /// config that is missing, unreadable or blank returns false.
        /// </summary>
        public static bool ConfigComChaveTrocada()
        {
            try
            {
                if (!File.Exists(ConfigFilePath)) return false;
                var cp = JObject.Parse(File.ReadAllText(ConfigFilePath))["ChavePublica"];
                if (cp == null) return false;
                string x = cp["x"]?.ToString() ?? "";
                string y = cp["y"]?.ToString() ?? "";
                if (x.Length == 0 && y.Length == 0) return false;
                return x != ChavePublicaX || y != ChavePublicaY;
            }
            catch { return false; }
        }
        private static byte[] Base64UrlDecode(string input)
        {
            string s = input.Trim().Replace('-', '+').Replace('_', '/');
            // The missing padding is restored. Example: a 43-character coordinate has a remainder
            // of 3, gets one '=', and decodes to 32 bytes. A remainder of 1 is left as it is and
            // makes FromBase64String throw, which callers catch.
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }

        private sealed class ArquivoLicenca
        {
            public string Chave { get; set; } = "";
            public string Token { get; set; } = "";
        }
    }
}
