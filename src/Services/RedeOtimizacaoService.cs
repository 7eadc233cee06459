using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using BelvaTia.Models;

namespace BelvaTia.Services
{
    /// <summary>
    /// Rede: ajusta o Windows para serviços de jogo, traça a rota até o servidor e mede a
    /// latência de cada hop.
    /// </summary>
    public static class RedeOtimizacaoService
    {
        /// <summary>
        /// Catalog keys use the "HKLM:\" prefix form, while the direct reads in this class open
        /// paths relative to Registry.LocalMachine.
        /// </summary>
        private const string TcpParams = @"HKLM:\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";
        private const string Multimidia = @"HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";

        // ===================== catálogo editável de ajustes de rede =====================

        private static AjusteValor V(string chave, string nome, object alvo, object? padrao = null,
                                     string tipo = "DWord")
            => new() { Chave = chave, Nome = nome, Tipo = tipo, Alvo = alvo, Padrao = padrao };

        /// <summary>
        /// Interfaces com endereço IP atribuído. Os ajustes de TCP por interface só fazem
        /// efeito em interface ativa — aplicar no GUID de adaptador desligado é ignorado.
        /// </summary>
        private static List<string> InterfacesComIp()
        {
            var r = new List<string>();
            try
            {
                using var root = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces");
                if (root == null) return r;
                foreach (var id in root.GetSubKeyNames())
                {
                    try
                    {
                        using var k = root.OpenSubKey(id);
                        if (k == null) continue;
                        var dhcp = Convert.ToString(k.GetValue("DhcpIPAddress")) ?? "";
                        // IPAddress may be REG_MULTI_SZ for static setups, so the array is joined
                        // before the emptiness check.
                        var ip = k.GetValue("IPAddress") is string[] arr
                            ? string.Join(",", arr) : Convert.ToString(k.GetValue("IPAddress")) ?? "";
                        if ((dhcp.Length > 0 && dhcp != "0.0.0.0") ||
                            (ip.Length > 0 && ip != "0.0.0.0")) r.Add(id);
                    }
                    catch { }
                }
            }
            catch { }
            return r;
        }

        /// <summary>
        /// Catálogo para a própria interface editar. Inclui TCP_NODELAY e Nagle.
        /// </summary>
        public static List<AjusteDef> CatalogoRede()
        {
            var nagle = new AjusteDef
            {
                Id = "turbo_rede_nagle",
                Escopo = "Admin",
                Recomendado = true,
                Impacto = "ALTO",
                Titulo = "Desativar o algoritmo de Nagle (resposta imediata)",
                Descricao = "O Windows junta pacotes pequenos e espera até 200 ms para enviar e " +
                            "confirmar. Desligando, cada comando do jogo sai na hora. Vale para " +
                            "conexões novas: reabra o jogo.",
            };
            foreach (var id in InterfacesComIp())
            {
                var caminho = $@"HKLM:\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{id}";
                nagle.Valores.Add(V(caminho, "TcpAckFrequency", 1));
                nagle.Valores.Add(V(caminho, "TCPNoDelay", 1));
                nagle.Valores.Add(V(caminho, "TcpDelAckTicks", 0));
            }
            var lista = new List<AjusteDef>();
            // The Nagle item holds three values per interface with an address. With no such
            // interface it would have nothing to apply, so it is left out.
            if (nagle.Valores.Count > 0) lista.Add(nagle);
            lista.Add(new AjusteDef
            {
                Id = "turbo_rede_limite",
                Escopo = "Admin",
                Reinicio = true,
                Recomendado = true,
                Impacto = "ALTO",
                Titulo = "Remover o limite de rede durante jogos e mídia",
                Descricao = "O Windows limita o processamento de pacotes de rede quando há áudio/" +
                            "vídeo tocando (NetworkThrottlingIndex). Sem o limite, os pacotes do " +
                            "jogo não ficam na fila.",
                Valores =
                {
                    V(Multimidia, "NetworkThrottlingIndex", 0xFFFFFFFFL),
                },
            });
            lista.Add(new AjusteDef
            {
                Id = "turbo_rede_qos",
                Escopo = "Admin",
                Reinicio = true,
                Recomendado = true,
                Impacto = "MÉDIO",
                Titulo = "Liberar a banda reservada pelo QoS",
                Descricao = "Por padrão o Windows pode reservar parte da conexão para tarefas do " +
                            "sistema. Com o limite em 0%, toda a banda fica disponível para o que " +
                            "você está usando.",
                Valores =
                {
                    V(@"HKLM:\SOFTWARE\Policies\Microsoft\Windows\Psched",
                      "NonBestEffortLimit", 0),
                },
            });
            lista.Add(new AjusteDef
            {
                Id = "turbo_rede_resolucao",
                Escopo = "Admin",
                Reinicio = true,
                Recomendado = true,
                Impacto = "BAIXO",
                Titulo = "Prioridade na resolução de nomes",
                Descricao = "Dá prioridade máxima ao cache local, ao arquivo hosts e ao DNS na hora " +
                            "de descobrir o endereço dos servidores. Conectar fica um pouco mais " +
                            "rápido.",
                Valores =
                {
                    V(@"HKLM:\SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider",
                      "LocalPriority", 4, 499),
                    V(@"HKLM:\SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider",
                      "HostsPriority", 5, 500),
                    V(@"HKLM:\SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider",
                      "DnsPriority", 6, 2000),
                    V(@"HKLM:\SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider",
                      "NetbtPriority", 7, 2001),
                },
            });
            lista.Add(new AjusteDef
            {
                Id = "turbo_rede_portas",
                Escopo = "Admin",
                Reinicio = true,
                Recomendado = false,
                Impacto = "BAIXO",
                Titulo = "Mais portas e liberação mais rápida das conexões",
                Descricao = "Aumenta o número de portas disponíveis e libera mais cedo as conexões " +
                            "encerradas. Ajuda quando muitos programas usam a internet ao mesmo " +
                            "tempo (launcher, Discord, navegador).",
                Valores =
                {
                    V(TcpParams, "MaxUserPort", 65534),
                    V(TcpParams, "TcpTimedWaitDelay", 30),
                },
            });
            lista.Add(new AjusteDef
            {
                Id = "turbo_rede_ttl",
                Escopo = "Admin",
                Reinicio = true,
                Recomendado = false,
                Impacto = "BAIXO",
                Titulo = "TTL padrão em 64",
                Descricao = "Define o tempo de vida padrão dos pacotes no valor usado pela maioria " +
                            "dos sistemas e servidores de jogos.",
                Valores = { V(TcpParams, "DefaultTTL", 64) },
            });
            return lista;
        }

        /// <summary>
        /// Descobre o adaptador ativo de verdade: sobe, tem gateway IPv4 e não é loopback
        /// nem túnel. Cabo tem preferência.
        /// </summary>
        public static Adaptador? AdaptadorAtivo()
        {
            try
            {
                var escolhido = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up
                                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                                && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .Select(n => new { n, p = n.GetIPProperties() })
                    .Where(x => x.p.GatewayAddresses.Any(g =>
                        g.Address.AddressFamily == AddressFamily.InterNetwork &&
                        !g.Address.Equals(IPAddress.Any)))
                    .OrderBy(x => x.n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 0 : 1)
                    .FirstOrDefault();
                if (escolhido == null) return null;

                var a = new Adaptador
                {
                    Id = escolhido.n.Id,
                    Nome = escolhido.n.Name,
                    Descricao = escolhido.n.Description,
                    Tipo = escolhido.n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "Wi-Fi" : "Cabo",
                    Gateway = escolhido.p.GatewayAddresses
                        .First(g => g.Address.AddressFamily == AddressFamily.InterNetwork).Address.ToString(),
                    Dns = escolhido.p.DnsAddresses
                        .Where(d => d.AddressFamily == AddressFamily.InterNetwork)
                        .Select(d => d.ToString()).ToList(),
                };
                // o estado real do adaptador: automático ou com servidor fixo
                try
                {
                    using var k = Registry.LocalMachine.OpenSubKey(
                        @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + escolhido.n.Id);
                    // If the registry read fails, DnsAutomatico keeps its default of true.
                    a.DnsAutomatico = string.IsNullOrWhiteSpace(Convert.ToString(k?.GetValue("NameServer")) ?? "");
                }
                catch { }
                return a;
            }
            catch { return null; }
        }

        /// <summary>
        /// Converte o destino em IP antes de rastrear. O Ping aceita nome, mas a razão
        /// "rota até X.X.X.X" mostra o IP — e a gente compara IPs com o traceroute.
        /// </summary>
        public static IPAddress Resolver(string destino)
        {
            destino = (destino ?? "").Trim();
            if (destino.Length == 0) throw new InvalidOperationException("Informe um endereço ou servidor.");
            if (IPAddress.TryParse(destino, out var ip)) return ip;

            // GetHostAddresses takes no timeout, so the call runs on a task and the wait is capped
            // at 5 s.
            var t = Task.Run(() => Dns.GetHostAddresses(destino));
            if (!t.Wait(5000)) throw new InvalidOperationException("O DNS demorou demais para responder.");
            // Only the first IPv4 address is used, and a name that resolves only to IPv6 is
            // rejected.
            return t.Result.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                   ?? throw new InvalidOperationException("Esse endereço não tem IPv4.");
        }

        /// <summary>
        /// Traça a rota de verdade, IP a IP (ICMP com TTL crescente, como tracert).
        /// Cada hop recebe várias sondas: aí dá para separar uma rota lenta de uma rota
        /// com perda — são coisas diferentes e pedem diagnósticos diferentes.
        /// </summary>
        public static Rota Rastrear(string destino, int maxSaltos = 30, int sondas = 3)
        {
            var ip = Resolver(destino);
            var rota = new Rota { Destino = destino.Trim(), Ip = ip.ToString() };
            var buf = System.Text.Encoding.ASCII.GetBytes("BelvaTia-rota-0123456789abcdef");

            // The arrays are sized maxSaltos + 1 so the index equals the TTL; slot 0 is never
            // used.
            var saltos = new Salto[maxSaltos + 1];
            var resp = new IPAddress?[maxSaltos + 1];
            var chegou = new bool[maxSaltos + 1];

            // o estado é único por TTL (IP, tempos, perda) e os TTLs correm em paralelo —
            // por isso o acesso ao salto passa pelo lock
            for (int passo = 0; passo < sondas; passo++)
            {
                // A cap of 32 covers all 30 default TTLs in one wave, and each pass finishes
                // before the next starts.
                Parallel.For(1, maxSaltos + 1, new ParallelOptions { MaxDegreeOfParallelism = 32 }, ttl =>
                {
                    // Each TTL index is handled by a single iteration per pass, and passes run one
                    // after another, so this creates each Salto once and later passes reuse it.
                    var salto = saltos[ttl] ??= new Salto { Numero = ttl };
                    // The probe is counted before sending, so a send that throws still counts as
                    // lost in Perda.
                    lock (salto) salto.Enviados++;
                    try
                    {
                        using var ping = new Ping();
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        var r = ping.Send(ip, 1500, buf, new PingOptions(ttl, true));
                        sw.Stop();
                        if (r.Status == IPStatus.TtlExpired || r.Status == IPStatus.Success)
                        {
                            // RoundtripTime vem 0 quando o equipamento não responde eco do ICMP;
                            // nesse caso vale o tempo medido aqui na ponta.
                            long rtt = r.Status == IPStatus.Success && r.RoundtripTime > 0
                                ? r.RoundtripTime : sw.ElapsedMilliseconds;
                            lock (salto)
                            {
                                salto.Tempos.Add(Math.Max(0, rtt));
                                // Only the first replying address per TTL is kept; later probes
                                // answered by another router at the same TTL do not replace it.
                                resp[ttl] ??= r.Address;
                            }
                            // This flag is only ever set to true, never cleared.
                            if (r.Status == IPStatus.Success) chegou[ttl] = true;
                        }
                    }
                    catch { }
                });
            }

            // corta no primeiro hop que respondeu pelo destino
            int fim = maxSaltos;
            // The destination answers every TTL at or beyond its distance, so the first TTL with
            // Success is the real hop count. For example, a server 8 hops away gives chegou true
            // for 8 through 30, and the route ends at 8. With no Success anywhere, fim stays
            // maxSaltos and Chegou is false.
            for (int t = 1; t <= maxSaltos; t++) if (chegou[t]) { fim = t; break; }
            rota.Chegou = chegou[fim];

            for (int t = 1; t <= fim; t++)
            {
                // A missing Salto only happens when sondas is 0. It then reports Enviados 0, which
                // gives Perda 100 and Media -1.
                var s = saltos[t] ?? new Salto { Numero = t, Enviados = sondas };
                s.Ip = resp[t]?.ToString() ?? "";
                s.Destino = t == fim && rota.Chegou;
                rota.Saltos.Add(s);
            }
            // sem chegar ao destino, tira do fim os saltos que não responderam
            if (!rota.Chegou)
            {
                while (rota.Saltos.Count > 1 && rota.Saltos[^1].Ip == "") rota.Saltos.RemoveAt(rota.Saltos.Count - 1);
            }

            // nomes reversos em paralelo, com teto de tempo (nem sempre existem PTRs)
            var nomes = rota.Saltos.Where(s => s.Ip != "")
                .Select(s => Task.Run(() =>
                {
                    try
                    {
                        var n = Dns.GetHostEntry(s.Ip).HostName;
                        // o fallback de GetHostEntry é devolver o próprio IP como HostName —
                        // aí não há nome de verdade
                        if (!string.Equals(n, s.Ip, System.StringComparison.Ordinal)) s.Nome = n;
                    }
                    catch { }
                })).ToArray();
            // After 3 s it returns with whatever reverse names have arrived. Hops without a PTR
            // keep an empty Nome.
            try { Task.WaitAll(nomes, 3000); } catch { }
            return rota;
        }

        /// <summary>IPs que são da casa do usuário (roteador), não do provedor.</summary>
        public static bool IpPrivado(string ip)
        {
            if (!IPAddress.TryParse(ip, out var a) || a.AddressFamily != AddressFamily.InterNetwork) return false;
            var b = a.GetAddressBytes();
            // The ranges are 10/8, 172.16/12 (second octet 16–31, so 172.31.x is true and 172.32.x
            // is false), 192.168/16, and 169.254/16 link-local. Non-IPv4 input returns false.
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                   (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
        }

        /// <summary>100.64.0.0/10 — espaço de CGNAT do provedor, nem público nem da sua casa.</summary>
        public static bool IpCgnat(string ip)
        {
            if (!IPAddress.TryParse(ip, out var a) || a.AddressFamily != AddressFamily.InterNetwork) return false;
            var b = a.GetAddressBytes();
            // A /10 fixes the top 10 bits, so the second octet spans 64–127. For example,
            // 100.127.x is true and 100.128.x is false.
            return b[0] == 100 && b[1] >= 64 && b[1] <= 127;
        }

        /// <summary>
        /// Latência pontual até um IP já resolvido pelo Resolver — repetir a resolução a
        /// cada medição teria DNS no caminho crítico.
        /// </summary>
        public static long PingUma(IPAddress ip, int timeout = 1000)
        {
            try
            {
                using var ping = new Ping();
                var r = ping.Send(ip, timeout, new byte[32], new PingOptions(128, true));
                // -1 signals any failure or non-success reply. 0 ms is a valid result.
                return r.Status == IPStatus.Success ? Math.Max(0, r.RoundtripTime) : -1;
            }
            catch { return -1; }
        }

        // ===================== DNS: bateria, medição e troca guardando o anterior =====================

        /// <summary>Pares primário/secundário dos resolvedores públicos mais conhecidos.</summary>
        public static readonly List<DnsProvedor> ProvedoresDns = new()
        {
            new DnsProvedor { Id = "cloudflare", Nome = "Cloudflare", Primario = "1.1.1.1",        Secundario = "1.0.0.1" },
            new DnsProvedor { Id = "google",     Nome = "Google",     Primario = "8.8.8.8",        Secundario = "8.8.4.4" },
            new DnsProvedor { Id = "quad9",      Nome = "Quad9",      Primario = "9.9.9.9",        Secundario = "149.112.112.112" },
            new DnsProvedor { Id = "opendns",    Nome = "OpenDNS",    Primario = "208.67.222.222", Secundario = "208.67.220.220" },
        };

        /// <summary>Domínios que os jogos e apps resolvem toda hora. Teste mais real que google.com.</summary>
        private static readonly string[] DominiosTeste =
        {
            "steampowered.com", "riotgames.com", "epicgames.com", "ea.com", "battle.net",
            "discord.com", "youtube.com", "twitch.tv", "microsoft.com", "playstation.com",
        };

        /// <summary>
        /// The backup is stored per user under LocalApplicationData, on the unelevated side.
        /// </summary>
        private static readonly string ArqDnsBackup = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelvaTia", "dns_backup.json");

        /// <summary>Tempo em ms de uma consulta DNS por UDP crua. -1 = sem resposta.</summary>
        public static double ConsultarDns(string servidor, string dominio, int timeout = 1500)
        {
            // pacote DNS mínimo: cabeçalho + QNAME + QTYPE A + QCLASS IN. Montar à mão evita
            // depender do comportamento do Dns.GetHostEntry contra um servidor específico.
            try
            {
                using var udp = new System.Net.Sockets.UdpClient();
                // When nothing arrives within the timeout, Receive throws and the method returns
                // -1.
                udp.Client.ReceiveTimeout = timeout;
                // Connect fixes the remote endpoint, so Receive only accepts datagrams from that
                // server on port 53.
                udp.Connect(IPAddress.Parse(servidor), 53);
                // The id is drawn from 1 to 65534.
                ushort id = (ushort)Random.Shared.Next(1, 65535);
                var pacote = MontarConsulta(dominio, id);
                var sw = System.Diagnostics.Stopwatch.StartNew();
                udp.Send(pacote, pacote.Length);
                System.Net.IPEndPoint? ep = null;
                var resp = udp.Receive(ref ep);
                sw.Stop();
                // The reply must be at least a 12-byte DNS header and echo the query id in its
                // first two bytes, high byte first. Anything else counts as no answer.
                if (resp.Length < 12 || resp[0] != (byte)(id >> 8) || resp[1] != (byte)id) return -1;
                return sw.Elapsed.TotalMilliseconds;
            }
            catch { return -1; }
        }

        private static byte[] MontarConsulta(string dominio, ushort id)
        {
            var m = new System.IO.MemoryStream();
            m.WriteByte((byte)(id >> 8));
            m.WriteByte((byte)id);
            // Header after the id: flags 0x0100 sets only recursion desired, QDCOUNT is 1, and the
            // answer, authority and additional counts are 0.
            m.Write(new byte[] { 0x01, 0x00, 0x00, 0x01, 0, 0, 0, 0, 0, 0 }); // flags=RD, 1 pergunta
            // Each label goes out length-prefixed. For example, "ea.com" becomes 02 'e' 'a' 03 'c'
            // 'o' 'm', followed by the 00 written below.
            foreach (var rotulo in dominio.Split('.'))
            {
                var bytes = System.Text.Encoding.ASCII.GetBytes(rotulo);
                m.WriteByte((byte)bytes.Length);
                m.Write(bytes);
            }
            // A zero byte ends the name, then QTYPE 1 (A) and QCLASS 1 (IN).
            m.Write(new byte[] { 0x00, 0x00, 0x01, 0x00, 0x01 }); // fim do nome, A, IN
            return m.ToArray();
        }

        /// <summary>Média de resposta DNS por servidor. Atual é o que está em uso agora.</summary>
        public static List<DnsResultado> TestarDns(Adaptador? adp)
        {
            var atuais = adp?.Dns ?? new List<string>();
            var resultados = new List<DnsResultado>();
            // o DNS do roteador/provedor entra como linha própria — na maioria das vezes é
            // a opção mais rápida, não a menos rápida
            if (atuais.Count > 0 && !ProvedoresDns.Any(p => p.Primario == atuais[0]))
                resultados.Add(new DnsResultado
                {
                    Id = "atual", Nome = IpPrivado(atuais[0]) ? "Atual (roteador / provedor)" : "Atual (provedor)",
                    Primario = atuais[0], Secundario = atuais.Count > 1 ? atuais[1] : "",
                    Servidores = string.Join("  ·  ", atuais.Take(2)), Atual = true,
                });
            foreach (var p in ProvedoresDns)
                resultados.Add(new DnsResultado
                {
                    Id = p.Id, Nome = p.Nome, Primario = p.Primario, Secundario = p.Secundario,
                    Servidores = p.Primario + "  ·  " + p.Secundario, Atual = atuais.Count > 0 && atuais[0] == p.Primario,
                });
            // todos os servidores ao mesmo tempo: medir um por um fazia a bateria demorar
            // 5 s por domínio ruim e o utilizador olhar para um botão parado
            Parallel.ForEach(resultados, new ParallelOptions { MaxDegreeOfParallelism = resultados.Count }, r =>
            {
                // The warm-up answer is discarded so the first measured domain does not carry a
                // cold cache or first-packet cost.
                ConsultarDns(r.Primario, "www.google.com", 1500); // aquece
                var tempos = new List<double>();
                foreach (var d in DominiosTeste)
                {
                    r.Total++;
                    var ms = ConsultarDns(r.Primario, d);
                    if (ms < 0) r.Falhas++;
                    else tempos.Add(ms);
                }
                // A server only gets an average when at most half the queries failed (integer
                // half). With 10 domains, 5 failures still averages the other 5, while 6 failures
                // gives -1.
                r.Media = tempos.Count > 0 && r.Falhas <= r.Total / 2 ? tempos.Average() : -1;
            });
            return resultados;
        }

        public static DnsBackup? LerDnsBackup()
        {
            try { return File.Exists(ArqDnsBackup) ? JsonConvert.DeserializeObject<DnsBackup>(File.ReadAllText(ArqDnsBackup)) : null; }
            catch { return null; }
        }

        private static string Netsh(string args)
        {
            var psi = new System.Diagnostics.ProcessStartInfo("netsh", args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using var p = System.Diagnostics.Process.Start(psi)!;
            // The exit code decides success. On failure the combined netsh output becomes the
            // exception message.
            var saida = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit(15000);
            if (p.ExitCode != 0)
                throw new InvalidOperationException(saida.Trim().Length > 0 ? saida.Trim()
                    : "O Windows recusou a alteração de DNS.");
            return saida;
        }

        /// <summary>Lê do registro o DNS e o modo do adaptador pelo nome da interface.</summary>
        private static (bool automatico, List<string> servidores)? EstadoDns(string nome)
        {
            try
            {
                var ni = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => string.Equals(n.Name, nome, StringComparison.OrdinalIgnoreCase));
                // The adapter is matched by its friendly name, case-insensitively. Null means it
                // was not found or could not be read, and callers then skip the rollback.
                if (ni == null) return null;
                var servidores = ni.GetIPProperties().DnsAddresses
                    .Where(d => d.AddressFamily == AddressFamily.InterNetwork)
                    .Select(d => d.ToString()).ToList();
                using var k = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + ni.Id);
                // An empty NameServer value means the adapter is in automatic mode; a fixed server
                // list is stored there.
                return (string.IsNullOrWhiteSpace(Convert.ToString(k?.GetValue("NameServer")) ?? ""), servidores);
            }
            catch { return null; }
        }

        /// <summary>Volta o DNS ao estado registrado: automático ou os fixos anteriores.</summary>
        private static void Reverter(string nome, bool automatico, List<string> servidores)
        {
            // An empty list is treated as automatic, because a static set needs at least one
            // address.
            if (automatico || servidores.Count == 0)
            {
                Netsh($"interface ipv4 set dnsservers name=\"{nome}\" source=dhcp");
                return;
            }
            Netsh($"interface ipv4 set dnsservers name=\"{nome}\" static {servidores[0]} primary validate=no");
            // netsh indexes are 1-based with the primary at 1, so the extra servers start at index
            // 2. Only the primary set must succeed; extras are best effort.
            for (int i = 1; i < servidores.Count; i++)
                try { Netsh($"interface ipv4 add dnsservers name=\"{nome}\" {servidores[i]} index={i + 1} validate=no"); }
                catch { }
        }

        /// <summary>Troca o DNS do adaptador. Síncrono e já elevado (helper); limpa o cache de quebra.</summary>
        public static void DefinirDns(string adaptador, bool automatico, List<string> servidores)
        {
            // Quotes are stripped because the name is wrapped in quotes on the netsh command line.
            var nome = adaptador.Replace("\"", "");
            if (automatico || servidores.Count == 0)
            {
                Netsh($"interface ipv4 set dnsservers name=\"{nome}\" source=dhcp");
                LimparCacheDns();
                return;
            }
            // só endereços IP vão para a linha de comando do netsh
            if (servidores.Any(s => !IPAddress.TryParse(s, out _)))
                throw new InvalidOperationException("Endereço de DNS inválido.");
            // The state is read before the first netsh call, so a rollback has the values from
            // before any change.
            var antes = EstadoDns(nome);
            Netsh($"interface ipv4 set dnsservers name=\"{nome}\" static {servidores[0]} primary validate=no");
            try
            {
                for (int i = 1; i < servidores.Count; i++)
                    Netsh($"interface ipv4 add dnsservers name=\"{nome}\" {servidores[i]} index={i + 1} validate=no");
            }
            catch
            {
                // o secundário não entrou: não deixa o adaptador com só metade da troca
                if (antes is var (auto, srvs)) try { Reverter(nome, auto, srvs); } catch { }
                LimparCacheDns(); throw;
            }
            LimparCacheDns();
        }

        /// <summary>
        /// Aplica os DNS. Guarda o estado anterior em disco para poder voltar — o arquivo fica
        /// do lado do usuário, não elevado.
        /// </summary>
        public static async Task<string?> UsarDnsAsync(Adaptador adp, string primario, string? secundario)
        {
            // se o backup já existe, não mexe — ele é que guarda o estado original do utilizador
            if (LerDnsBackup() == null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ArqDnsBackup)!);
                File.WriteAllText(ArqDnsBackup, JsonConvert.SerializeObject(new DnsBackup
                {
                    Adaptador = adp.Nome,
                    Automatico = adp.DnsAutomatico,
                    Servidores = adp.DnsAutomatico ? new() : adp.Dns,
                }, Formatting.Indented));
            }
            var novos = new List<string> { primario };
            // A null or empty secondary leaves a single-server list, and DefinirDns then issues no
            // add command.
            if (!string.IsNullOrEmpty(secundario)) novos.Add(secundario);
            var r = await ElevacaoService.ExecutarAsync("rede-dns", new
            {
                Adaptador = adp.Nome, Automatico = false, Servidores = novos,
            });
            return r.Ok ? null : r.Erro;
        }

        public static async Task<string?> RestaurarDnsAsync(Adaptador? adp)
        {
            var b = LerDnsBackup();
            // The adapter named in the backup wins over the current one, so the restore targets
            // the adapter that was changed. With no backup it falls back to DHCP on the given
            // adapter.
            var nome = string.IsNullOrEmpty(b?.Adaptador) ? adp?.Nome ?? "" : b!.Adaptador;
            if (nome == "") return "Nenhum adaptador de rede ativo.";
            var r = await ElevacaoService.ExecutarAsync("rede-dns", new
            {
                Adaptador = nome, Automatico = b?.Automatico ?? true, Servidores = b?.Servidores ?? new List<string>(),
            });
            if (!r.Ok) return r.Erro;
            // The backup is deleted only after the helper reports success, so a failed restore can
            // be retried with the same data.
            try { File.Delete(ArqDnsBackup); } catch { }
            return null;
        }

        /// <summary>Limpa o cache de DNS do Windows.</summary>
        public static bool LimparCacheDns()
        {
            // The native call returns nonzero on success.
            try { return DnsFlushResolverCacheNativo() != 0; }
            catch { return false; }
        }

        // Windows, navegador e afins NÃO são concorrentes — são o próprio sistema.
        // Esses processos ficam invisíveis aqui.
        private static readonly HashSet<string> IgnorarProcessos = new(StringComparer.OrdinalIgnoreCase)
        {
            "svchost", "System", "Idle", "lsass", "services", "wininit", "BelvaTia",
            "msedge", "chrome", "firefox", "opera", "brave", "OneDrive", "SearchHost",
            "SearchApp", "explorer", "MsMpEng", "NisSrv", "backgroundTaskHost",
            "RuntimeBroker", "StartMenuExperienceHost", "Widgets", "WidgetService",
            "PhoneExperienceHost", "msedgewebview2", "Teams", "ms-teams", "Spotify",
            "Discord", "steamwebhelper", "EpicWebHelper", "Code", "Claude", "Dropbox",
            "GoogleDriveFS", "AnyDesk", "TeamViewer", "Zoom", "WhatsApp", "Telegram",
        };

        // ===================== processos que realmente puxam banda de internet =====================

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(nint pTcpTable, ref int dwOutBufLen, bool sort,
                                                       int ipVersion, int tblClass, uint reserved);

        // linha da tabela TCP com o dono (PID) de cada conexão
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCPROW_OWNER_PID
        {
            /// <summary>
            /// Field order and size must match the native row: six 4-byte fields, 24 bytes per row.
            /// </summary>
            public uint state, localAddr, localPort, remoteAddr, remotePort, owningPid;
        }

        /// <summary>Conexão de um processo a um IP e porta remotos.</summary>
        public class ConexaoJogo
        {
            public int Pid { get; set; }
            public string Processo { get; set; } = "";
            public string Ip { get; set; } = "";
            public int Porta { get; set; }
            public override string ToString() => $"{Processo}  →  {Ip}:{Porta}";
        }

        /// <summary>
        /// Conexões TCP estabelecidas (IPv4) de programas fora da lista do sistema a endereços
        /// públicos: candidatas a servidor de jogo.
        /// </summary>
        public static List<ConexaoJogo> ConexoesAtivas()
        {
            const int AfInet = 2, TcpTableOwnerPidAll = 5, Estabelecida = 5;
            var lista = new List<ConexaoJogo>();
            var nomes = new Dictionary<int, string>();
            int tam = 0;
            GetExtendedTcpTable(0, ref tam, true, AfInet, TcpTableOwnerPidAll, 0);
            for (int tentativa = 0; tentativa < 3 && tam > 0; tentativa++)
            {
                var buf = Marshal.AllocHGlobal(tam);
                try
                {
                    uint erro = GetExtendedTcpTable(buf, ref tam, true, AfInet, TcpTableOwnerPidAll, 0);
                    if (erro == 122) continue;   // a tabela cresceu entre as chamadas: tenta com o novo tamanho
                    if (erro != 0) break;
                    int n = Marshal.ReadInt32(buf), tamLinha = Marshal.SizeOf<MIB_TCPROW_OWNER_PID>();
                    for (int i = 0; i < n; i++)
                    {
                        var r = Marshal.PtrToStructure<MIB_TCPROW_OWNER_PID>(buf + 4 + i * tamLinha);
                        if (r.state != Estabelecida) continue;
                        var remoto = new IPAddress(r.remoteAddr);
                        var ip = remoto.ToString();
                        if (IpPrivado(ip) || IpCgnat(ip) || IPAddress.IsLoopback(remoto)) continue;
                        int pid = (int)r.owningPid;
                        if (!nomes.TryGetValue(pid, out var nome))
                        {
                            try { using var p = System.Diagnostics.Process.GetProcessById(pid); nome = p.ProcessName; }
                            catch { nome = ""; }
                            nomes[pid] = nome;
                        }
                        if (nome == "" || IgnorarProcessos.Contains(nome)) continue;
                        // a porta vem em ordem de rede nos 16 bits de baixo
                        int porta = (int)(((r.remotePort & 0xFF) << 8) | ((r.remotePort >> 8) & 0xFF));
                        if (!lista.Any(c => c.Pid == pid && c.Ip == ip && c.Porta == porta))
                            lista.Add(new ConexaoJogo { Pid = pid, Processo = nome, Ip = ip, Porta = porta });
                    }
                    break;
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            return lista;
        }

        [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
        private static extern uint DnsFlushResolverCacheNativo();

        // ===================== modelos =====================

        public class Adaptador
        {
            public string Id { get; set; } = "";
            public string Nome { get; set; } = "";
            public string Descricao { get; set; } = "";
            public string Tipo { get; set; } = "";
            public string Gateway { get; set; } = "";
            public List<string> Dns { get; set; } = new();
            public bool DnsAutomatico { get; set; } = true;
        }

        public class Salto
        {
            public int Numero { get; set; }
            public int Enviados { get; set; }
            public bool Destino { get; set; }
            /// <summary>
            /// -1 means no probe to this hop was answered.
            /// </summary>
            public double Media => Tempos.Count > 0 ? Tempos.Average() : -1;
            /// <summary>
            /// Loss counts sent probes without a time. For example, 3 sent and 2 answered gives
            /// 33.3%. With nothing sent it reports 100.
            /// </summary>
            public double Perda => Enviados > 0 ? 100.0 * (Enviados - Tempos.Count) / Enviados : 100;
            public string Ip { get; set; } = "";
            public string Nome { get; set; } = "";
            public List<long> Tempos { get; set; } = new();
        }

        public class Rota
        {
            public bool Chegou { get; set; }
            public string Destino { get; set; } = "";
            public string Ip { get; set; } = "";
            public List<Salto> Saltos { get; set; } = new();
        }

        public class DnsProvedor
        {
            public string Id { get; set; } = "";
            public string Nome { get; set; } = "";
            public string Primario { get; set; } = "";
            public string Secundario { get; set; } = "";
        }

        public class DnsResultado
        {
            public int Falhas { get; set; }
            public int Total { get; set; }
            public bool Atual { get; set; }
            public string Id { get; set; } = "";
            public string Nome { get; set; } = "";
            public string Servidores { get; set; } = "";
            public string Primario { get; set; } = "";
            public string Secundario { get; set; } = "";
            public double Media { get; set; } = -1;
        }

        public class DnsBackup
        {
            public string Adaptador { get; set; } = "";
            /// <summary>
            /// A backup file without this field restores DHCP.
            /// </summary>
            public bool Automatico { get; set; } = true;
            public List<string> Servidores { get; set; } = new();
        }
    }
}
