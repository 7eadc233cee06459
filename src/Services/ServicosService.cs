/*
 * Builds a picture of every Windows service and applies start, stop, restart and start-type
 * changes to them. Snapshot queries Win32_Service through WMI while a background task samples each
 * process's working set. It turns each row into a Servico by pulling the executable out of the
 * command line, sorting Windows binaries from third-party ones, and attaching Portuguese
 * explanations from the Db table through ServicoInfo. Acao is the single entry point for changes:
 * it refuses everything except starting on services Db marks Essencial, uses ServiceController to
 * start and stop, and calls sc.exe to set start types. Before the first start-type change, the
 * previous type is saved to a per-user JSON file so DesfazerInicio can restore it. Lote runs Acao
 * over many names and turns exceptions into failed results.
 */
using System.Diagnostics;
using System.IO;
using System.Management;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace BelvaTia.Services;

/// <summary>Base de <b>todos</b> os serviços do Windows: lê tudo (o que a própria Microsoft vê),
/// mostra o programa por trás de cada um, explica em português, e deixa parar / iniciar / desativar.</summary>
public static class ServicosService
{
    // ---- base de conhecimento -------------------------------------------------------------
    //    Nível: Essencial = o Windows não roda sem ele · Cuidado = mexer pode causar falhas visíveis
    //           Opcional = de casa, pode parar sem nenhum efeito
    //    Exceto os "Essencial", o BelvaTia deixa parar e tirar da inicialização qualquer serviço,
    //    inclusive os da Microsoft — a base só avisa o que cada um faz e o que acontece ao desligar.

    public class Info
    {
        /// <summary>
        /// Empty when the service is not in Db. The UI then has only the Windows description
        /// (Servico.DescricaoWin) to show.
        /// </summary>
        public string Resumo { get; set; } = "";
        public string SeDesativar { get; set; } = "";
        /// <summary>
        /// Defaults to "Cuidado". ServicoInfo overwrites it in all three of its branches, so the
        /// default only matters for an Info built elsewhere.
        /// </summary>
        public string Nivel { get; set; } = "Cuidado";   // Essencial | Cuidado | Opcional | Terceiro
        /// <summary>
        /// True only when the name, after the per-user suffix is stripped, was found in Db.
        /// </summary>
        public bool Conhecido { get; set; }
    }

    /// <summary>
    /// Knowledge base keyed by the service's short name (the Name column in WMI, not the display
    /// name). The comparer ignores case, so "WuauServ" finds "wuauserv". Keys may contain spaces or
    /// dots, such as "steam client service", because they must equal the real service name. The
    /// third tuple value decides whether Acao lets a service be stopped or disabled.
    /// </summary>
    static readonly Dictionary<string, (string Resumo, string SeDesativar, string Nivel)> Db =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // ============================  ESSENCIAIS — não desativar ============================
            ["rpcss"] = ("O coração da comunicação entre os programas do Windows (RPC). Quase tudo " +
                         "no sistema depende dele.", "O Windows deixa de funcionar.", "Essencial"),
            ["dcomlaunch"] = ("Inicia componentes centrais do sistema (COM/DCOM) e processos " +
                         "essenciais durante o boot.", "O Windows deixa de funcionar.", "Essencial"),
            ["rpceptmapper"] = ("Encaminha as chamadas entre programas (RPC) para o serviço certo.",
                         "Muitos serviços e programas param.", "Essencial"),
            ["lsm"] = ("Gerencia as sessões de usuário: login, bloqueio e troca de usuário.",
                         "Não é possível entrar no Windows.", "Essencial"),
            ["power"] = ("Controla os planos de energia, a suspensão e o desligamento.",
                         "Energia, suspensão e desligamento deixam de funcionar direito.", "Essencial"),
            ["brokerinfrastructure"] = ("Coordena as tarefas em segundo plano do sistema e dos aplicativos.",
                         "O menu Iniciar e os aplicativos travam.", "Essencial"),
            ["coremessagingregistrar"] = ("Faz a troca de mensagens entre as partes da interface do Windows.",
                         "A interface para de responder.", "Essencial"),
            ["samss"] = ("Guarda as contas de usuário e as senhas locais.",
                         "Logins e recursos de segurança falham.", "Essencial"),
            ["eventlog"] = ("Registra eventos e erros do sistema (Visualizador de Eventos).",
                         "Vários serviços falham e fica impossível diagnosticar problemas.", "Essencial"),
            ["plugplay"] = ("Detecta e configura o hardware conectado (Plug and Play).",
                         "Dispositivos novos deixam de funcionar.", "Essencial"),
            ["profsvc"] = ("Carrega o seu perfil de usuário durante o login.",
                         "Não é possível entrar na sua conta.", "Essencial"),
            ["winmgmt"] = ("WMI: fornece informações de hardware e sistema para os programas, inclusive para este painel.",
                         "Programas de monitoramento e muitos recursos do Windows param.", "Essencial"),
            ["cryptsvc"] = ("Confere assinaturas digitais e certificados (atualizações, instalações e sites seguros).",
                         "Atualizações e instalações de programas falham.", "Essencial"),
            ["dhcp"] = ("Obtém o endereço IP da rede automaticamente.",
                         "Na maioria das redes, o PC fica sem internet.", "Essencial"),
            ["dnscache"] = ("Traduz o nome dos sites em endereços (DNS) e guarda o resultado para acelerar a navegação.",
                         "A internet fica lenta ou para.", "Essencial"),
            ["nsi"] = ("Informa aos programas o estado das conexões de rede.",
                         "A rede para de funcionar.", "Essencial"),
            ["audiosrv"] = ("Gerencia todo o som do Windows.",
                         "O computador fica sem som.", "Essencial"),
            ["audioendpointbuilder"] = ("Detecta caixas de som, fones e microfones.",
                         "O computador fica sem som.", "Essencial"),
            ["mpssvc"] = ("O Firewall do Windows: bloqueia conexões indesejadas vindas da rede.",
                         "O PC fica exposto a ataques pela rede.", "Essencial"),
            ["windefend"] = ("O antivírus Microsoft Defender.",
                         "O PC fica sem proteção contra vírus, se não houver outro antivírus.", "Essencial"),
            ["wdnissvc"] = ("Inspeção de rede do Microsoft Defender: bloqueia ataques conhecidos pela rede.",
                         "Menos proteção contra ataques pela rede.", "Essencial"),
            ["securityhealthservice"] = ("A central Segurança do Windows (antivírus, firewall, proteção da conta).",
                         "Os avisos e o painel de segurança param.", "Essencial"),
            ["wscsvc"] = ("Central de segurança: acompanha se antivírus, firewall e atualizações estão em dia.",
                         "Você deixa de ser avisado sobre problemas de segurança.", "Essencial"),
            ["sgrmbroker"] = ("System Guard: verifica a integridade do Windows durante o uso.",
                         "Menos proteção contra ataques ao sistema.", "Essencial"),
            ["bfe"] = ("A base do firewall e da segurança de rede (IPsec).",
                         "O firewall e as VPNs param de funcionar.", "Essencial"),
            ["gpsvc"] = ("Aplica as políticas e configurações do sistema.",
                         "Configurações deixam de ser aplicadas.", "Essencial"),
            ["schedule"] = ("O Agendador de Tarefas: roda as tarefas automáticas do Windows e dos programas.",
                         "Manutenção automática, atualizações e tarefas agendadas param.", "Essencial"),
            ["systemeventsbroker"] = ("Avisa os aplicativos sobre eventos do sistema, como mudança de horário ou de rede.",
                         "Tarefas em segundo plano dos aplicativos falham.", "Essencial"),
            ["staterepository"] = ("Banco de dados dos aplicativos da Microsoft Store e do menu Iniciar.",
                         "O menu Iniciar e os aplicativos quebram.", "Essencial"),
            ["timebrokersvc"] = ("Decide quando as tarefas em segundo plano dos aplicativos podem rodar.",
                         "Aplicativos deixam de se atualizar em segundo plano.", "Essencial"),
            ["usermanager"] = ("Fornece aos aplicativos as informações dos usuários.",
                         "O menu Iniciar e os aplicativos quebram.", "Essencial"),
            ["eventsystem"] = ("Sistema de eventos (COM+) usado por muitos outros serviços.",
                         "Vários serviços param.", "Essencial"),
            ["sens"] = ("Avisa os programas sobre login, mudanças de rede e de energia.",
                         "Programas deixam de reagir a esses eventos.", "Essencial"),
            ["keyiso"] = ("Isola as chaves de criptografia usadas em logins e certificados.",
                         "Logins e certificados falham.", "Essencial"),
            ["dispbrokerdesktopsvc"] = ("Gerencia a configuração dos monitores.",
                         "Podem surgir problemas de exibição.", "Essencial"),
            ["netprofm"] = ("Identifica as redes às quais o PC se conecta (pública ou privada).",
                         "O ícone de rede e as configurações de rede quebram.", "Essencial"),
            ["nlasvc"] = ("Detecta se há internet e qual é o tipo da rede.",
                         "O Windows passa a mostrar \"sem internet\" e alguns apps não conectam.", "Essencial"),
            ["wcmsvc"] = ("Escolhe automaticamente a melhor conexão (cabo, Wi-Fi ou celular).",
                         "As conexões automáticas falham.", "Essencial"),
            ["textinputmanagementservice"] = ("Controla a entrada de texto: teclado, teclado virtual, emojis e caneta.",
                         "Em alguns aplicativos o teclado para de funcionar.", "Essencial"),

            // ============================  CUIDADO — desativar tem efeito real  ============================
            ["appxsvc"] = ("Instala, atualiza e remove os aplicativos da Microsoft Store.",
                         "Apps da Store não instalam nem atualizam.", "Cuidado"),
            ["clipsvc"] = ("Controla as licenças dos aplicativos da Microsoft Store.",
                         "Apps da Store podem não abrir.", "Cuidado"),
            ["tokenbroker"] = ("Faz o login dos aplicativos nas suas contas online (Microsoft, e-mail).",
                         "Aplicativos não conseguem entrar nas contas.", "Cuidado"),
            ["wlidsvc"] = ("Permite entrar com a conta Microsoft no Windows e nos aplicativos.",
                         "O login com conta Microsoft e a Store param.", "Cuidado"),
            ["camsvc"] = ("Controla as permissões de câmera, microfone e localização dos aplicativos.",
                         "Aplicativos podem perder acesso a câmera e microfone.", "Cuidado"),
            ["lanmanworkstation"] = ("Acessa pastas e impressoras compartilhadas de outros computadores da rede.",
                         "Você perde o acesso a pastas de rede.", "Cuidado"),
            ["lanmanserver"] = ("Compartilha pastas e impressoras DESTE computador na rede.",
                         "Ninguém mais acessa as pastas compartilhadas deste PC. Se você não compartilha nada, não faz falta.", "Cuidado"),
            ["wlansvc"] = ("Gerencia o Wi-Fi.",
                         "O Wi-Fi para. Se você só usa cabo, não faz falta.", "Cuidado"),
            ["fontcache"] = ("Guarda as fontes em cache para os programas abrirem mais rápido.",
                         "Programas passam a abrir um pouco mais devagar.", "Cuidado"),
            ["themes"] = ("Aplica temas e a aparência visual do Windows.",
                         "O visual fica simplificado.", "Cuidado"),
            ["shellhwdetection"] = ("Reprodução automática ao conectar pendrives, cartões e DVDs.",
                         "A janela de reprodução automática deixa de aparecer.", "Cuidado"),
            ["trustedinstaller"] = ("Instala atualizações e componentes do Windows.",
                         "Atualizações e recursos opcionais não instalam.", "Cuidado"),
            ["wuauserv"] = ("O Windows Update: baixa e instala as atualizações do Windows.",
                         "O PC deixa de receber correções de segurança. Não é recomendado.", "Cuidado"),
            ["usosvc"] = ("Organiza a busca, o download e a instalação das atualizações do Windows.",
                         "As atualizações param.", "Cuidado"),
            ["bits"] = ("Baixa arquivos em segundo plano usando só a banda livre (Windows Update, Store e outros programas).",
                         "Windows Update e alguns programas não conseguem baixar.", "Cuidado"),
            ["dosvc"] = ("Otimização de entrega: compartilha pedaços de atualizações entre computadores.",
                         "As atualizações vêm só da Microsoft. Dá para limitar esse recurso em Configurações > Windows Update.", "Cuidado"),
            ["deviceinstall"] = ("Instala os drivers de dispositivos novos.",
                         "Aparelhos novos não são instalados.", "Cuidado"),
            ["sysmain"] = ("SysMain (antigo Superfetch): pré-carrega na RAM os programas que você mais usa, para abrirem mais rápido.",
                         "Programas podem abrir um pouco mais devagar. Em PCs com HD comum, pode reduzir o uso do disco.", "Cuidado"),
            ["wsearch"] = ("Indexador de pesquisa: cataloga seus arquivos para a busca ser instantânea.",
                         "A busca fica lenta e não encontra o conteúdo dos arquivos, mas o disco trabalha menos.", "Cuidado"),
            ["dps"] = ("Diagnóstico automático: detecta e tenta resolver problemas do Windows.",
                         "A solução automática de problemas para.", "Cuidado"),
            ["w32time"] = ("Sincroniza o relógio do Windows com a internet.",
                         "O relógio pode adiantar ou atrasar, e sites podem dar erro de certificado.", "Cuidado"),
            ["vss"] = ("Cópias de sombra: usadas por pontos de restauração e backups.",
                         "Pontos de restauração e alguns backups param.", "Cuidado"),
            ["swprv"] = ("Auxilia as cópias de sombra (pontos de restauração e backups).",
                         "Pontos de restauração e alguns backups podem falhar.", "Cuidado"),
            ["msiserver"] = ("Windows Installer: instala e remove programas no formato .msi.",
                         "Muitos programas não instalam nem desinstalam.", "Cuidado"),
            ["cdpsvc"] = ("Plataforma de dispositivos conectados: integra o PC com celular, Bluetooth e impressoras.",
                         "Recursos entre dispositivos podem falhar.", "Cuidado"),
            ["cdpusersvc"] = ("Parte da plataforma de dispositivos conectados, para o seu usuário.",
                         "Recursos entre dispositivos podem falhar.", "Cuidado"),
            ["userdatasvc"] = ("Dá aos aplicativos acesso a contatos, calendário e e-mails.",
                         "Aplicativos de e-mail e calendário podem falhar.", "Cuidado"),
            ["unistoresvc"] = ("Guarda contatos, calendário e e-mails usados pelos aplicativos.",
                         "Aplicativos de e-mail e calendário podem falhar.", "Cuidado"),
            ["pimindexmaintenancesvc"] = ("Indexa contatos para a pesquisa rápida.",
                         "A busca de contatos fica mais lenta.", "Cuidado"),

            // ============================  OPCIONAIS — pode parar sem uso ============================
            ["diagtrack"] = ("Telemetria: envia dados de uso e diagnóstico do PC para a Microsoft.",
                         "Nada muda para você. Menos dados enviados e um pouco menos de uso de disco e rede.", "Opcional"),
            ["dmwappushservice"] = ("Encaminha mensagens de telemetria e de gerenciamento de dispositivos.",
                         "Normalmente nada muda em PCs de casa.", "Opcional"),
            ["wersvc"] = ("Envia relatórios de erro para a Microsoft quando um programa trava.",
                         "Nada muda para você: só deixa de enviar os relatórios.", "Opcional"),
            ["mapsbroker"] = ("Baixa e atualiza mapas para uso offline.",
                         "O app Mapas não baixa mapas offline.", "Opcional"),
            ["retaildemo"] = ("Modo de demonstração usado em computadores de loja.",
                         "Nada muda em um PC comum.", "Opcional"),
            ["lfsvc"] = ("Informa a sua localização (geolocalização) aos aplicativos.",
                         "Aplicativos deixam de saber onde você está.", "Opcional"),
            ["remoteregistry"] = ("Permite alterar o Registro deste PC a partir de outro computador da rede.",
                         "Nada de ruim: fica até mais seguro desativado.", "Opcional"),
            ["spooler"] = ("A fila de impressão.",
                         "Não é possível imprimir. Se você não tem impressora, não faz falta.", "Opcional"),
            ["fax"] = ("Envia e recebe fax pelo computador.",
                         "Nada muda para quem não usa fax.", "Opcional"),
            ["xblauthmanager"] = ("Login do Xbox Live para jogos e para o app Xbox.",
                         "Jogos do Game Pass/Xbox podem não entrar online. Sem uso de Xbox, não faz falta.", "Opcional"),
            ["xblgamesave"] = ("Sincroniza os saves dos jogos Xbox/Game Pass com a nuvem.",
                         "Os saves deixam de ir para a nuvem. Sem Game Pass, não faz falta.", "Opcional"),
            ["xboxnetapisvc"] = ("Rede do Xbox Live para jogos.",
                         "Multijogador de jogos Xbox pode falhar.", "Opcional"),
            ["xboxgipsvc"] = ("Suporte a acessórios e controles Xbox.",
                         "Controles Xbox com fio/adaptador podem não funcionar.", "Opcional"),
            ["bthserv"] = ("Gerencia o Bluetooth.",
                         "Fones, mouses e teclados Bluetooth param.", "Opcional"),
            ["wmpnetworksvc"] = ("Compartilha músicas e vídeos do Windows Media Player na rede.",
                         "Nada muda para a maioria das pessoas.", "Opcional"),
            ["scardsvr"] = ("Leitores de cartão inteligente, como os de certificado digital A3 (e-CPF, e-CNPJ, token).",
                         "Leitores e tokens de certificado digital param.", "Opcional"),
            ["wbiosrvc"] = ("Biometria: leitor de digital e reconhecimento facial (Windows Hello).",
                         "O login por digital ou rosto para.", "Opcional"),
            ["phonesvc"] = ("Recursos de telefonia (chamadas pelo PC).",
                         "Nada muda para a maioria das pessoas.", "Opcional"),
            ["icssvc"] = ("Hotspot móvel: compartilhar a internet do PC por Wi-Fi.",
                         "O hotspot móvel para.", "Opcional"),
            ["sharedaccess"] = ("Compartilhamento de conexão de internet (ICS).",
                         "O compartilhamento de internet para.", "Opcional"),
            ["semgrsvc"] = ("Pagamentos por aproximação (NFC).",
                         "Nada muda em PCs sem NFC.", "Opcional"),
            ["wisvc"] = ("Programa Windows Insider (versões de teste do Windows).",
                         "Nada muda se você não participa do Insider.", "Opcional"),
            ["walletservice"] = ("Carteira digital usada por alguns aplicativos.",
                         "Nada muda para a maioria das pessoas.", "Opcional"),
            ["stisvc"] = ("Aquisição de imagens: scanners e câmeras.",
                         "O scanner deixa de funcionar.", "Opcional"),
            ["pcasvc"] = ("Assistente de compatibilidade: avisa quando um programa antigo pode ter problemas.",
                         "Os avisos de compatibilidade param.", "Opcional"),
            ["trkwks"] = ("Mantém atalhos funcionando quando arquivos mudam de lugar entre discos.",
                         "Alguns atalhos podem quebrar após mover arquivos.", "Opcional"),
            ["iphlpsvc"] = ("Túneis de IPv6 (Teredo e outros).",
                         "Alguns jogos e recursos do Xbox Live podem ter problemas de conexão.", "Opcional"),
            ["ssdpsrv"] = ("Descobre dispositivos na rede (TVs, impressoras, consoles) via UPnP.",
                         "Esses aparelhos deixam de aparecer na rede.", "Opcional"),
            ["upnphost"] = ("Hospeda dispositivos UPnP neste computador.",
                         "Nada muda para a maioria das pessoas.", "Opcional"),
            ["termservice"] = ("Área de Trabalho Remota: permite acessar este PC de outro lugar.",
                         "O acesso remoto a este PC para.", "Opcional"),
            ["sessionenv"] = ("Configurações da Área de Trabalho Remota.",
                         "Recursos de acesso remoto param.", "Opcional"),
            ["umrdpservice"] = ("Redireciona impressoras e unidades na Área de Trabalho Remota.",
                         "Recursos de acesso remoto param.", "Opcional"),
            ["wpcmonsvc"] = ("Controle dos pais (Microsoft Family).",
                         "O controle dos pais para.", "Opcional"),
            ["cscservice"] = ("Arquivos offline: cópias locais de pastas da rede.",
                         "Pastas de rede offline param.", "Opcional"),
            ["webclient"] = ("Acesso a pastas na internet via WebDAV.",
                         "Nada muda para a maioria das pessoas.", "Opcional"),
            ["onesyncsvc"] = ("Sincroniza e-mail, contatos e calendário dos aplicativos da Microsoft.",
                         "Esses aplicativos param de sincronizar.", "Opcional"),

            // ============================  PROGRAMAS CONHECIDOS DE OUTRAS EMPRESAS ============================
            ["adobeupdateservice"] = ("Atualizador automático dos programas da Adobe.",
                         "Os programas da Adobe não se atualizam sozinhos.", "Opcional"),
            ["adobearmservice"] = ("Atualizador do Adobe Acrobat/Reader.",
                         "O Acrobat não se atualiza sozinho.", "Opcional"),
            ["agsservice"] = ("Verificação de licença dos programas da Adobe.",
                         "Pode pedir nova verificação de licença.", "Opcional"),
            ["gupdate"] = ("Atualizador do Google (Chrome e outros).",
                         "O Chrome deixa de se atualizar sozinho.", "Opcional"),
            ["gupdatem"] = ("Atualizador do Google (Chrome e outros).",
                         "O Chrome deixa de se atualizar sozinho.", "Opcional"),
            ["googlechromeelevationservice"] = ("Permite ao Chrome instalar atualizações com permissão de administrador.",
                         "O Chrome pode não se atualizar.", "Opcional"),
            ["edgeupdate"] = ("Atualizador do Microsoft Edge.",
                         "O Edge deixa de se atualizar sozinho.", "Opcional"),
            ["edgeupdatem"] = ("Atualizador do Microsoft Edge.",
                         "O Edge deixa de se atualizar sozinho.", "Opcional"),
            ["microsoftedgeelevationservice"] = ("Permite ao Edge instalar atualizações com permissão de administrador.",
                         "O Edge pode não se atualizar.", "Opcional"),
            ["mozillamaintenance"] = ("Atualizador do Firefox.",
                         "O Firefox pede permissão para se atualizar.", "Opcional"),
            ["steam client service"] = ("Serviço da Steam: instala e atualiza jogos com permissão de administrador.",
                         "A Steam não consegue instalar alguns jogos. Ele só roda quando a Steam precisa.", "Cuidado"),
            ["nvcontainerlocalsystem"] = ("Serviços da NVIDIA (App NVIDIA / GeForce Experience, sobreposição e gravação).",
                         "O App NVIDIA e a sobreposição (Alt+Z) param.", "Cuidado"),
            ["nvdisplay.containerlocalsystem"] = ("Parte do driver da NVIDIA: Painel de Controle NVIDIA e ajustes de tela.",
                         "O Painel de Controle NVIDIA para de abrir.", "Cuidado"),
            ["nvtelemetrycontainer"] = ("Telemetria da NVIDIA: envia dados de uso para a NVIDIA.",
                         "Nada muda para você.", "Opcional"),
            ["amd external events utility"] = ("Parte do driver da AMD: atalhos e eventos da placa de vídeo.",
                         "Alguns recursos do Radeon Software param.", "Cuidado"),
            ["rtkauduservice"] = ("Serviço do driver de som Realtek.",
                         "O painel de áudio Realtek e alguns efeitos param.", "Cuidado"),
            ["vgc"] = ("Riot Vanguard: antitrapaça do Valorant e do League of Legends.",
                         "Esses jogos não abrem.", "Cuidado"),
            ["easyanticheat"] = ("Easy Anti-Cheat: antitrapaça usado por vários jogos. Só roda com o jogo aberto.",
                         "Jogos que usam esse antitrapaça não abrem.", "Cuidado"),
            ["easyanticheat_eos"] = ("Easy Anti-Cheat (Epic): antitrapaça usado por vários jogos. Só roda com o jogo aberto.",
                         "Jogos que usam esse antitrapaça não abrem.", "Cuidado"),
            ["beservice"] = ("BattlEye: antitrapaça usado por vários jogos. Só roda com o jogo aberto.",
                         "Jogos que usam esse antitrapaça não abrem.", "Cuidado"),
            ["clicktorunsvc"] = ("Mantém o Microsoft Office funcionando e atualizado.",
                         "O Office pode não abrir.", "Cuidado"),
        };

    /// <summary>
    /// Matches an underscore followed by 4 to 8 hex digits at the very end of the name. Any service
    /// named like that is treated as a per-user instance, whether or not it really is one.
    /// </summary>
    static readonly Regex SufixoUsuario = new(@"_[0-9a-fA-F]{4,8}$", RegexOptions.Compiled);
    /// <summary>
    /// Process-wide cache from executable path (case-insensitive) to the file's CompanyName. An
    /// empty string is cached too, so a missing or unreadable file is not probed again for the life
    /// of the process. Access is guarded by locking the dictionary itself.
    /// </summary>
    static readonly Dictionary<string, string> CacheEmpresa = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Resolves what the panel says about a service. For example, "CDPUserSvc_93bf2" becomes
    /// "cdpusersvc" and gets the Db entry at level Cuidado. Acao calls this with terceiro = false,
    /// only to read Nivel, so the fallback text is irrelevant there.
    /// </summary>
    public static Info ServicoInfo(string nome, bool terceiro)
    {
        // serviços "por usuário" têm um sufixo aleatório no nome (ex.: CDPUserSvc_93bf2) — consultamos o serviço pai
        var limpo = SufixoUsuario.Replace(nome ?? "", "").ToLowerInvariant();
        // A hit wins over the terceiro flag: a third-party service listed in Db, such as "vgc",
        // keeps the Db level and text.
        if (Db.TryGetValue(limpo, out var v))
            return new Info { Resumo = v.Resumo, SeDesativar = v.SeDesativar, Nivel = v.Nivel, Conhecido = true };
        // An unknown third-party service gets the level "Terceiro", which is not one of the Db
        // levels, so Acao's Essencial check never blocks it.
        if (terceiro)
            return new Info { Resumo = "",
                SeDesativar = "Afeta só o programa que instalou este serviço: ele pode deixar de se atualizar ou de funcionar em segundo plano.", Nivel = "Terceiro" };
        // An unknown Windows service falls back to Cuidado, with a generic warning and no summary.
        return new Info { Resumo = "",
            SeDesativar = "É um componente do Windows. Desativar pode fazer algum recurso do sistema parar; na dúvida, deixe como está.", Nivel = "Cuidado" };
    }

    /// <summary>Extrai o caminho do .exe do "binary path name" (que pode ter aspas e argumentos).</summary>
    public static string ServicoExe(string comando)
    {
        // A null or blank command line yields "". Snapshot relies on this to treat a service
        // without an executable as Windows-owned.
        var s = (comando ?? "").Trim();
        if (s == "") return "";
        // A quoted path ends at the next quote. For example, "\"C:\\Program Files\\App\\svc.exe\"
        // -run" gives C:\Program Files\App\svc.exe, spaces included.
        if (s.StartsWith("\""))
        {
            var fim = s.IndexOf('"', 1);
            // fim > 1 rejects an empty pair of quotes (fim == 1). That case, like an unclosed
            // quote, falls through to the regex below with the quote still in the string.
            if (fim > 1) return s.Substring(1, fim - 1);
        }
        // Unquoted paths stop at the first ".exe" or ".sys", whatever the case, because the match
        // is lazy. For example, "C:\Windows\system32\svchost.exe -k netsvcs" gives
        // C:\Windows\system32\svchost.exe, so paths with spaces still survive when they end in one
        // of these extensions.
        var m = Regex.Match(s, @"^(.+?\.(exe|sys))", RegexOptions.IgnoreCase);
        // With no .exe or .sys at all, the first space-separated token is taken as the executable.
        return m.Success ? m.Groups[1].Value : s.Split(' ')[0];
    }

    /// <summary>
    /// One row of the services panel, built by Snapshot. Text fields are never null; numeric fields
    /// are 0 when the service has no running process.
    /// </summary>
    public class Servico
    {
        /// <summary>
        /// Lowercased Name, which gives a case-insensitive identity that is stable across
        /// snapshots.
        /// </summary>
        public string Chave { get; set; } = "";      // nome em minúsculas, para detectar o que mudou
        public string Nome { get; set; } = "";       // nome curto (o que o sistema usa: WuauServ)
        public string Exibicao { get; set; } = "";
        public string DescricaoWin { get; set; } = "";
        public string Resumo { get; set; } = "";     // o que faz (texto do BelvaTia)
        public string SeDesativar { get; set; } = ""; // o que acontece ao parar/desativar
        public string Nivel { get; set; } = "";      // Essencial | Cuidado | Opcional | Terceiro
        /// <summary>
        /// The raw WMI State string, passed through untranslated.
        /// </summary>
        public string Estado { get; set; } = "";     // Running | Stopped | ...
        /// <summary>
        /// Translated from WMI StartMode. "Sistema" covers every mode other than Auto, Manual and
        /// Disabled.
        /// </summary>
        public string Inicio { get; set; } = "";     // Automatico | Atrasado | Manual | Desativado | Sistema
        public string Origem { get; set; } = "";     // Windows | Terceiro
        public string Empresa { get; set; } = "";
        public string Executavel { get; set; } = ""; // caminho do .exe
        public string Comando { get; set; } = "";    // linha de comando completa do serviço
        public string Conta { get; set; } = "";      // conta em que roda (LocalSystem, NetworkService…)
        public int Pid { get; set; }
        public double MemMB { get; set; }
        /// <summary>
        /// Counts every service whose ProcessId equals this one's in the same snapshot. A service
        /// alone in its process gets 1, and a stopped service (Pid 0) gets 0.
        /// </summary>
        public int Compartilhado { get; set; }       // quantos serviços dividem o mesmo processo
        /// <summary>
        /// True when the name carries the per-user hex suffix matched by SufixoUsuario.
        /// </summary>
        public bool PorUsuario { get; set; }
    }

    /// <summary>
    /// Reads a WMI boolean property. A missing property, a non-bool value or any exception reading
    /// it gives false, so older systems without DelayedAutoStart simply report non-delayed.
    /// </summary>
    internal static bool LerBool(ManagementBaseObject o, string campo)
    {
        // The pattern `v is bool b && b` also turns a null value into false.
        try { var v = o[campo]; return v is bool b && b; } catch { return false; }
    }

    /// <summary>Lê TODOS os serviços do Windows,
    /// com o programa associado, estado, tipo de início e uso de memória.</summary>
    public static List<Servico> Snapshot()
    {
        // memória de todos os processos (em paralelo, para o mapeamento serviço→processo);
        // se um processo some no meio do caminho, ler a memória dele falha e a tarefa PRECISA tratar a
        // exceção — se ela vaza para dentro de .Result, derruba todo o painel de informações.
        var tMem = Task.Run(() =>
        {
            // Working set per PID, in bytes. It is filled on a pool thread while the WMI query
            // below runs.
            var mem = new Dictionary<int, double>();
            foreach (var pr in Process.GetProcesses())
            {
                // A process that exits or denies access is simply left out of the map. Its
                // services then show 0 MB, and each Process object is disposed in both cases.
                try { mem[pr.Id] = pr.WorkingSet64; } catch { }
                finally { pr.Dispose(); }
            }
            // This snapshot is taken once per call, so the memory shown can differ slightly from
            // the moment WMI read the service rows.
            return mem;
        });

        // Missing or failing properties read as "", so every Servico text field ends up non-null.
        string LerTexto(ManagementBaseObject o, string campo) { try { return Convert.ToString(o[campo]) ?? ""; } catch { return ""; } }
        // A null property becomes 0, and a conversion failure is also caught and gives 0. For
        // ProcessId, 0 is the "no process" value that the code below checks with p > 0.
        int LerInt(ManagementBaseObject o, string campo) { try { return Convert.ToInt32(o[campo] ?? 0); } catch { return 0; } }

        // The WMI objects are copied into this list because the query below returns a forward-only
        // result. The list is walked twice: once to count services per PID, once to build the
        // rows.
        var brutos = new List<ManagementBaseObject>();
        void Consultar(string campos)
        {
            // The column list is concatenated into WQL. Callers here pass only fixed strings.
            using var s = new ManagementObjectSearcher("SELECT " + campos + " FROM Win32_Service");
            // ReturnImmediately with Rewindable = false makes the enumeration semi-synchronous and
            // forward-only: objects stream in as they are enumerated and can be read only once.
            // That is why they are buffered in brutos.
            s.Options.ReturnImmediately = true;
            s.Options.Rewindable = false;
            // If the query fails partway, whatever was already added stays in brutos. The catch
            // below disposes it before retrying.
            foreach (ManagementBaseObject o in s.Get()) brutos.Add(o);
        }

        // Primeiro consultamos só as colunas usadas; se o Windows recusar a consulta, descartamos o que
        // já veio e refazemos a consulta com todas as colunas, e o restante do painel segue funcionando.
        try { Consultar("Name, DisplayName, Description, State, StartMode, DelayedAutoStart, PathName, StartName, ProcessId"); }
        catch (ManagementException) { foreach (var o in brutos) o.Dispose(); brutos.Clear(); Consultar("*"); }

        // Blocks until the memory task finishes. The task swallows its own per-process errors, so
        // Result normally does not throw here.
        var memoriaPorPid = tMem.Result;

        // quantos serviços rodam em cada processo
        var servicosPorPid = new Dictionary<int, int>();
        // First pass: counts how many services share each process. For example, three services
        // hosted by one svchost with PID 1234 all get Compartilhado = 3.
        foreach (var o in brutos)
        {
            int p = LerInt(o, "ProcessId");
            // PID 0 (stopped services) is skipped, so stopped services never count as sharing a
            // process.
            if (p > 0) servicosPorPid[p] = (servicosPorPid.TryGetValue(p, out var q) ? q : 0) + 1;
        }

        // A trailing backslash is forced so the prefix test matches whole folders. "C:\Windows\"
        // matches C:\Windows\system32\x.exe but not C:\WindowsApps\y.exe. If SystemRoot is unset,
        // C:\Windows is assumed.
        string windows = (Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows").TrimEnd('\\') + @"\";
        var lista = new List<Servico>();
        foreach (ManagementBaseObject o in brutos)
        {
                // Second pass: builds one Servico per raw WMI object, in the order WMI returned
                // them.
                var nome = LerTexto(o, "Name");
                // The command line is read twice, here to find the executable and again below for
                // Comando, so each raw object is read before it is disposed at the end of the
                // iteration.
                var exe = ServicoExe(LerTexto(o, "PathName"));
                // Anything under the Windows folder counts as Microsoft without reading the file's
                // version info. This keeps the slow FileVersionInfo read limited to binaries
                // outside that folder.
                bool daMicrosoft = exe != "" && exe.StartsWith(windows, StringComparison.OrdinalIgnoreCase);
                string empresa = "";
                // qual o programa (empresa) de cada .exe? — com cache, pois ler versão de arquivo é lento
                if (exe != "" && !daMicrosoft)
                    lock (CacheEmpresa)
                    {
                        // The cache lookup and fill happen under one lock, so two concurrent
                        // Snapshot calls cannot both read the same file.
                        if (CacheEmpresa.TryGetValue(exe, out var emCache)) empresa = emCache;
                        else
                        {
                            string lida = "";
                            // File.Exists guards against paths that no longer exist. Any other
                            // failure while reading version info is swallowed, and the company is
                            // recorded as "".
                            try { if (File.Exists(exe)) lida = (FileVersionInfo.GetVersionInfo(exe).CompanyName ?? "").Trim(); }
                            catch { }
                            // Stores the result even when it is empty, and assigns it to empresa
                            // in the same statement.
                            CacheEmpresa[exe] = empresa = lida;
                        }
                    }
                // programas da Microsoft fora da pasta do Windows (empresa "Microsoft", pasta \Microsoft\
                // ou Windows Defender) também contam como sistema
                bool terceiro = exe != "" && !daMicrosoft &&
                                !Regex.IsMatch(empresa, "Microsoft") &&
                                !Regex.IsMatch(exe, @"\\Microsoft\\|Windows Defender");

                // terceiro decides between the Terceiro and generic Cuidado fallbacks when the
                // name is not in Db. A service with no executable path is never terceiro.
                var info = ServicoInfo(nome, terceiro);
                // Maps WMI StartMode to the panel's labels. For example, StartMode "Auto" with
                // DelayedAutoStart true becomes "Atrasado".
                var inicio = LerTexto(o, "StartMode") switch
                {
                    "Auto" => LerBool(o, "DelayedAutoStart") ? "Atrasado" : "Automatico",
                    "Manual" => "Manual",
                    "Disabled" => "Desativado",
                    _ => "Sistema",
                };
                // The PID is 0 for a service without a running process. Both MemMB and
                // Compartilhado then stay 0.
                int pid = LerInt(o, "ProcessId");
                lista.Add(new Servico
                {
                    Chave = nome.ToLowerInvariant(),
                    Nome = nome,
                    Exibicao = LerTexto(o, "DisplayName") is { Length: > 0 } d ? d : nome,
                    DescricaoWin = LerTexto(o, "Description").Trim(),
                    Resumo = info.Resumo,
                    SeDesativar = info.SeDesativar,
                    Nivel = info.Nivel,
                    Estado = LerTexto(o, "State"),
                    Inicio = inicio,
                    Origem = terceiro ? "Terceiro" : "Windows",
                    Empresa = empresa,
                    Executavel = exe,
                    Comando = LerTexto(o, "PathName"),
                    Conta = LerTexto(o, "StartName"),
                    Pid = pid,
                    MemMB = pid > 0 && memoriaPorPid.TryGetValue(pid, out var b) ? Math.Round(b / 1048576.0, 1) : 0,
                    Compartilhado = pid > 0 && servicosPorPid.TryGetValue(pid, out var qtd) ? qtd : 0,
                    PorUsuario = SufixoUsuario.IsMatch(nome),
                });
                // Each raw object is disposed as soon as its row is built. After the loop, brutos
                // holds only disposed objects and is not used again.
                o.Dispose();
        }
        // Every service returned by the WMI query gets one entry, with no filtering by level or
        // origin.
        return lista;
    }

    /// <summary>De quem este serviço depende e quais serviços dependem dele (chamado sob demanda, ao abrir o detalhe).</summary>
    public static (List<string> DependeDe, List<string> NecessarioPara) Dependencias(string nome)
    {
        // Any failure, including a service name that does not exist, yields two empty lists.
        // Callers cannot tell "unknown service" apart from "no dependencies".
        try
        {
            using var sv = new ServiceController(nome);
            // Returns display names, not short names. The first list holds services this one
            // needs; the second holds services that need it.
            return (sv.ServicesDependedOn.Select(x => x.DisplayName).ToList(),
                    sv.DependentServices.Select(x => x.DisplayName).ToList());
        }
        catch { return (new List<string>(), new List<string>()); }
    }

    // ---- alterar: parar / iniciar / tipo de inicialização / desativar (com desfazer, como em Programas) ----

    public class InicioAnterior
    {
        /// <summary>
        /// Short service name. It is also the dictionary key in the backup file.
        /// </summary>
        public string Nome { get; set; } = "";
        public string Exibicao { get; set; } = "";
        /// <summary>
        /// The start type in the panel's labels (Automatico, Atrasado, Manual, Desativado), as read
        /// by InicioAtual before the first change.
        /// </summary>
        public string Inicio { get; set; } = "";
        /// <summary>
        /// Local time when the original start type was recorded.
        /// </summary>
        public DateTime Em { get; set; }
    }

    /// <summary>
    /// Stored per Windows user under LocalApplicationData\BelvaTia. The lock below covers
    /// read-modify-write within this process only.
    /// </summary>
    static readonly string ArqInicioBackup = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelvaTia", "servicos_backup.json");
    /// <summary>
    /// Serializes every read-modify-write of the backup file inside this process. The public reader
    /// takes it too, so it never sees a half-updated dictionary.
    /// </summary>
    static readonly object _travaInicioBackup = new();

    /// <summary>
    /// Public entry point that takes the lock. Code that already holds the lock must use
    /// LerInicioBackupSemTrava instead.
    /// </summary>
    public static Dictionary<string, InicioAnterior> LerInicioBackup()
    {
        lock (_travaInicioBackup)
            return LerInicioBackupSemTrava();
    }

    /// <summary>
    /// Must only be called with _travaInicioBackup held. A missing, unreadable or unparsable file
    /// reads as an empty dictionary, and the next write then replaces the file with only the new
    /// entries.
    /// </summary>
    static Dictionary<string, InicioAnterior> LerInicioBackupSemTrava()
    {
        try
        {
            // A dictionary loaded from the file uses Newtonsoft's default key comparer. Only the
            // empty fallback dictionaries are created with OrdinalIgnoreCase.
            if (File.Exists(ArqInicioBackup))
                return JsonConvert.DeserializeObject<Dictionary<string, InicioAnterior>>(File.ReadAllText(ArqInicioBackup))
                       ?? new Dictionary<string, InicioAnterior>(StringComparer.OrdinalIgnoreCase);
        }
        catch { }
        return new Dictionary<string, InicioAnterior>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the recorded pre-change start type, or null if the panel has not changed this
    /// service's start type or the record was cleared. Every call re-reads the file.
    /// </summary>
    public static InicioAnterior? InicioOriginal(string nome) =>
        LerInicioBackup().TryGetValue(nome, out var b) ? b : null;

    /// <summary>
    /// Reads the service's current start type in the panel's labels. It returns "" on any error,
    /// when no service matches, or for StartMode values like Boot or System. The first matching row
    /// decides the result.
    /// </summary>
    static string InicioAtual(string nome)
    {
        try
        {
            // The name is embedded in a WQL WHERE clause, with single quotes preceded by a
            // backslash.
            using var s = new ManagementObjectSearcher(
                "SELECT StartMode, DelayedAutoStart FROM Win32_Service WHERE Name='" + nome.Replace("'", "\\'") + "'");
            foreach (ManagementBaseObject o in s.Get())
                using (o)
                {
                    var sm = Convert.ToString(o["StartMode"]);
                    bool atrasado = o["DelayedAutoStart"] is bool b && b;
                    // Uses the same mapping as Snapshot, except that unknown modes give "" instead
                    // of "Sistema". GuardarInicio treats "" as "do not record".
                    return sm switch { "Auto" => atrasado ? "Atrasado" : "Automatico", "Manual" => "Manual", "Disabled" => "Desativado", _ => "" };
                }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Failures while writing are swallowed. A failed write leaves the previous file content and
    /// reports nothing to the caller.
    /// </summary>
    static void GravarInicioBackup(Dictionary<string, InicioAnterior> bk)
    {
        try { ArquivoUtil.GravarSeguro(ArqInicioBackup, JsonConvert.SerializeObject(bk, Formatting.Indented)); }
        catch { }
    }

    /// <summary>
    /// Records the start type the service had before the panel's first change. Later calls keep
    /// that first record, so undo always returns to the state before the panel touched the service.
    /// Example: Manual changed to Desativado and then to Automatico still undoes to Manual.
    /// </summary>
    static void GuardarInicio(string nome, string exibicao)
    {
        // Queried outside the lock because it is a WMI round-trip. Only the file update below
        // needs to be serialized.
        string atual = InicioAtual(nome);
        // If the current type cannot be read, nothing is recorded, and that change cannot be
        // undone through DesfazerInicio.
        if (atual == "") return;
        lock (_travaInicioBackup)
        {
            var bk = LerInicioBackupSemTrava();
            // An existing record is the original state and must not be overwritten by an
            // intermediate state.
            if (bk.ContainsKey(nome)) return;
            bk[nome] = new InicioAnterior { Nome = nome, Exibicao = exibicao, Inicio = atual, Em = DateTime.Now };
            GravarInicioBackup(bk);
        }
    }

    /// <summary>
    /// Drops the record for a service and rewrites the file only if an entry was actually removed.
    /// </summary>
    static void EsquecerInicio(string nome)
    {
        lock (_travaInicioBackup)
        {
            var bk = LerInicioBackupSemTrava();
            if (bk.Remove(nome)) GravarInicioBackup(bk);
        }
    }

    /// <summary>
    /// Restores the recorded original start type by running it through Acao. Because the target
    /// equals the recorded type, Acao's check after a successful change removes the record, so a
    /// second undo throws. Acao's Essencial check also applies here.
    /// </summary>
    public static ResultadoAcao DesfazerInicio(string nome)
    {
        // Without a record there is nothing to restore, and the caller gets this exception instead
        // of a result.
        var b = InicioOriginal(nome) ?? throw new InvalidOperationException("O BelvaTia não mudou a inicialização deste serviço.");
        return Acao(nome, "Inicio", b.Inicio);
    }

    /// <summary>
    /// Upper bound for each stop or start wait. If it is exceeded, WaitForStatus throws
    /// System.ServiceProcess.TimeoutException, which propagates out of Acao.
    /// </summary>
    static readonly TimeSpan Espera = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Stops the whole dependent tree first, depth-first, and then this service. Each dependent's
    /// ServiceController is disposed even when stopping it throws, and a throw aborts the remaining
    /// stops.
    /// </summary>
    static void Parar(ServiceController sv)
    {
        // para primeiro os serviços que dependem deste (sem isso o Stop falha em cascata)
        foreach (var dep in sv.DependentServices)
            try { if (dep.Status != ServiceControllerStatus.Stopped) Parar(dep); }
            finally { dep.Dispose(); }
        // Refresh is needed because ServiceController caches Status. The dependents loop above may
        // have taken time, and the service may already have stopped.
        sv.Refresh();
        if (sv.Status == ServiceControllerStatus.Stopped) return;
        // A service already stopping is only waited on. Calling Stop again is skipped for
        // StopPending.
        if (sv.Status != ServiceControllerStatus.StopPending) sv.Stop();
        // Blocks for up to Espera. Dependents stopped above are not restarted by this method or by
        // Reiniciar.
        sv.WaitForStatus(ServiceControllerStatus.Stopped, Espera);
    }

    /// <summary>
    /// Starts the service and waits for Running. A service already running returns at once, and a
    /// StartPending one is only waited on.
    /// </summary>
    static void Iniciar(ServiceController sv)
    {
        sv.Refresh();
        if (sv.Status == ServiceControllerStatus.Running) return;
        if (sv.Status != ServiceControllerStatus.StartPending) sv.Start();
        sv.WaitForStatus(ServiceControllerStatus.Running, Espera);
    }

    /// <summary>
    /// Executa a ação num serviço.            Inicio: Automatico|Atrasado|Manual|Desativado
    /// Os serviços marcados como <b>Essencial</b> só podem ser <b>iniciados</b> — o BelvaTia
    /// impede parar/desativar para o Windows não virar um tijolo.
    /// </summary>
    public static ResultadoAcao Acao(string nome, string operacao, string? tipo)
    {
        // The check uses the same suffix-stripping lookup as the panel, so per-user instances of
        // an Essencial entry are also blocked. Only "Iniciar" is allowed for Essencial services:
        // Reiniciar, Parar and Inicio all throw before anything is touched, and no backup is
        // recorded.
        if (ServicoInfo(nome, false).Nivel == "Essencial" && operacao != "Iniciar")
            throw new InvalidOperationException("Este serviço é essencial para o Windows; o BelvaTia não altera serviços essenciais.");
        // One ServiceController serves the whole operation and is disposed once the switch ends.
        using (var sv = new ServiceController(nome))
            switch (operacao)
            {
                case "Iniciar": Iniciar(sv); break;
                case "Parar": Parar(sv); break;
                // Reiniciar stops dependents as part of stopping, but restarts only the named
                // service.
                case "Reiniciar": Parar(sv); Iniciar(sv); break;
                case "Inicio":
                    // Lote always passes tipo as null, so a batch "Inicio" fails here for every
                    // name and shows up as a failed result.
                    if (string.IsNullOrEmpty(tipo)) throw new InvalidOperationException("Tipo de inicialização não informado.");
                    // Translates the panel label into sc.exe's start value. For example,
                    // "Atrasado" becomes "delayed-auto" and "Manual" becomes "demand"; any other
                    // label throws before anything is written.
                    string sc = tipo switch
                    {
                        "Automatico" => "auto", "Atrasado" => "delayed-auto", "Manual" => "demand", "Desativado" => "disabled",
                        _ => throw new InvalidOperationException("Tipo de inicialização inválido."),
                    };
                    // Read before GuardarInicio. A null here means any record that now exists was
                    // created by this call, which the failure branch relies on.
                    var anterior = InicioOriginal(nome);
                    // Recorded before sc.exe runs, so the type it reads is the one being replaced.
                    GuardarInicio(nome, sv.DisplayName);  // 1º toque guarda como estava (dá pra desfazer)
                    // ArgumentList passes "start=" and its value as separate arguments, which is
                    // the "start= value" form sc expects. Output is redirected so the refusal text
                    // can be shown to the user.
                    using (var p = Process.Start(new ProcessStartInfo("sc.exe")
                               { ArgumentList = { "config", nome, "start=", sc },
                                 UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })!)
                    {
                        // Both streams are read to the end before waiting, so the process does not
                        // stall on a full pipe. On failure their combined text becomes the error
                        // message.
                        string saida = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                        // Waits at most 15 seconds before ExitCode is read.
                        p.WaitForExit(15000);
                        // A non-zero exit code means Windows refused the change, for example for
                        // lack of permission.
                        if (p.ExitCode != 0)
                        {
                            // Removes only the record created by this call. An original state
                            // recorded by an earlier change stays, so it remains undoable.
                            if (anterior == null) EsquecerInicio(nome);
                            // The whitespace collapse joins sc's multi-line output into one line.
                            // The InvalidOperationException text reaches the user directly, or
                            // through Lote.
                            throw new InvalidOperationException("O Windows recusou a mudança: " + Regex.Replace(saida, @"\s+", " ").Trim());
                        }
                        // voltou ao tipo que era antes do painel mexer → a anotação sai (não existe nada a desfazer)
                        if (anterior != null && anterior.Inicio == tipo) EsquecerInicio(nome);
                    }
                    break;
                // Unknown operation names throw only after the ServiceController has been created
                // for the name.
                default: throw new InvalidOperationException("Operação inválida.");
            }
        // The result is built only when the operation did not throw. Failures reach the caller as
        // exceptions, never as Ok = false.
        var r = new ResultadoAcao { Nome = nome };
        // A failing or empty WMI query leaves Estado and Inicio as "", but the action is still
        // reported as done.
        try
        {
            using var s = new ManagementObjectSearcher(
                "SELECT State, StartMode FROM Win32_Service WHERE Name='" + nome.Replace("'", "\\'") + "'");
            foreach (ManagementBaseObject o in s.Get())
                using (o)
                {
                    // The raw WMI State, for example "Running" or "Stopped", matching what
                    // Snapshot puts in Servico.Estado.
                    r.Estado = Convert.ToString(o["State"]) ?? "";
                    // Raw WMI StartMode, for example "Auto" or "Disabled", not the translated
                    // labels in Servico.Inicio. A delayed-auto service also reads just "Auto"
                    // here.
                    r.Inicio = Convert.ToString(o["StartMode"]) ?? "";
                }
        }
        catch { }
        // Ok is left at its default of true.
        return r;
    }

    /// <summary>
    /// Outcome of one action. Acao always returns Ok = true with state filled in when available;
    /// only Lote produces Ok = false with Erro set.
    /// </summary>
    public class ResultadoAcao
    {
        public string Nome { get; set; } = "";
        /// <summary>
        /// Defaults to true, so only an explicit failure path marks a result as failed.
        /// </summary>
        public bool Ok { get; set; } = true;
        public string? Erro { get; set; }
        public string Estado { get; set; } = "";
        public string Inicio { get; set; } = "";
    }

    /// <summary>
    /// Runs Acao once per name, in order and on the calling thread. A failure is recorded and the
    /// loop moves on to the next name, so the result has one entry per input name. Because tipo is
    /// always null, this is meant for Iniciar, Parar and Reiniciar.
    /// </summary>
    public static List<ResultadoAcao> Lote(IEnumerable<string> nomes, string operacao)
    {
        var r = new List<ResultadoAcao>();
        foreach (var n in nomes)
            try { r.Add(Acao(n, operacao, null)); }
            catch (Exception ex)
            {
                // Walks to the innermost exception. ServiceController wraps the underlying Win32
                // error as an InnerException, and that innermost message is the one the user sees.
                Exception atual = ex;
                while (atual.InnerException != null) atual = atual.InnerException;
                // Estado and Inicio stay empty for failed entries because no state query runs
                // after an exception.
                r.Add(new ResultadoAcao { Nome = n, Ok = false, Erro = atual.Message });
            }
        // The result is returned even when every name failed; Lote itself never throws on a
        // per-name error.
        return r;
    }
}
