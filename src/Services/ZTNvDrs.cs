/*
 * Reads, writes and reverts numeric NVAPI driver settings (DRS) on either the global base profile
 * or the profile bound to one executable. Each public method opens a session with Abrir, picks a
 * profile handle, and closes the session in a finally block with Fechar. The settings are
 * exchanged through raw unmanaged buffers built from the size, version and offset constants.
 * Aplicar records each setting's prior state with LerSetting before it writes. Restaurar takes
 * parallel arrays of that kind of state and rewrites or deletes each setting, then saves. Native
 * functions are resolved by numeric id through nvapi_QueryInterface on every call.
 */
using System;
using System.Runtime.InteropServices;

namespace BelvaTia.Services
{
    /// <summary>
    /// One setting as decoded by LerSetting; when TemValor is false, every field except Id keeps
    /// its default.
    /// </summary>
    public class ZTNvSetting
    {
        public uint Id;
        public bool TemValor;   // true = o driver retornou um valor; false = configuração não definida
        public bool NoPerfil;   // true = existe no perfil atual (não herdado)
        public int  Local;      // 0 = perfil atual; demais = herdado de outro nível
        public uint Valor;      // valor (efetivo, herdando se preciso)
        public bool TemPadrao;  // o aplicativo traz um valor padrão?
        public uint Padrao;
    }

    /// <summary>
    /// Returned by Ler and Aplicar; Settings[i] always matches ids[i] of the call.
    /// </summary>
    public class ZTNvResultado
    {
        public string Perfil;            // nome do perfil aplicado/lido
        public bool   PerfilExiste;      // false quando o jogo ainda não tem perfil e foi mostrado o global
        public ZTNvSetting[] Settings;
    }

    public static class ZTNvDrs
    {
        // ----- tamanhos e versões das estruturas da NVAPI -----
        const int SET_SIZE  = 12320, SET_VER  = SET_SIZE | (1 << 16);
        /// <summary>
        /// Version words put the structure version in the high 16 bits and the byte size in the low
        /// bits, e.g. PROF_VER = 4116 | 65536 = 69652.
        /// </summary>
        const int PROF_SIZE = 4116,  PROF_VER = PROF_SIZE | (1 << 16);
        const int APP_BUF   = 32768; // bigger than every NVDRS_APPLICATION version

        // ----- códigos de retorno -----
        const int NVAPI_INCOMPATIBLE_STRUCT_VERSION = -9;
        /// <summary>
        /// LerSetting and Restaurar treat this code as "setting not present" rather than as an
        /// error.
        /// </summary>
        const int NVAPI_SETTING_NOT_FOUND           = -160;

        // ----- deslocamentos da União NVDRS_SETTING -----
        const int OFF_ID         = 4100;
        const int OFF_TYPE       = 4104;
        const int OFF_LOCATION   = 4108;
        const int OFF_PREDEF_VLD = 4116;
        const int OFF_PREDEF     = 4120;
        const int OFF_CURRENT    = 8220;

        // versões da estrutura NVDRS_APPLICATION usadas em DRS_FindApplicationByName e DRS_CreateApplication:
        // version e isPredefined (8) + 3 nomes de 4096 bytes na V1, 4 na V2, e mais 4 bytes de flags na V3
        static readonly int[] APP_VERS = { (1 << 16) | 12296, (2 << 16) | 16392, (3 << 16) | 16396 };

        // ----- resolução das funções exportadas da NVAPI (nvapi_QueryInterface) -----
        [DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr QueryInterface(uint id);

        /// <summary>
        /// Throws when the driver returns a null pointer for the id; the pointer is wrapped as a
        /// delegate of type T.
        /// </summary>
        static T Funcao<T>(uint id) where T : class
        {
            IntPtr p = QueryInterface(id);
            if (p == IntPtr.Zero) throw new Exception("Função da NVAPI indisponível neste driver (0x" + id.ToString("X8") + ").");
            return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }

        // ----- assinaturas das funções usadas (nativo, cdecl) -----
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int DInit();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int DCreateSession(out IntPtr s);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int DSession(IntPtr s);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int DGetBase(IntPtr s, out IntPtr p);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int DFindProfile(IntPtr s, IntPtr nome, out IntPtr p);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int DProfileInfo(IntPtr s, IntPtr p, IntPtr info);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int DFindApp(IntPtr s, IntPtr nome, out IntPtr p, IntPtr app);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int DCreateProfile(IntPtr s, IntPtr info, out IntPtr p);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int DCreateApp(IntPtr s, IntPtr p, IntPtr app);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int DGetSetting(IntPtr s, IntPtr p, uint id, IntPtr set);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int DSetSetting(IntPtr s, IntPtr p, IntPtr set);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int DDeleteSetting(IntPtr s, IntPtr p, uint id);

        // ----- utilitários -----
        static string Descr(int rc)
        {
            switch (rc)
            {
                case -1: return "erro genérico do driver (-1)";
                case -3: return "biblioteca NVAPI não encontrada (-3)";
                case -6: return "nenhuma GPU NVIDIA encontrada (-6)";
                case NVAPI_INCOMPATIBLE_STRUCT_VERSION: return "versão de estrutura incompatível com este driver (-9)";
                case -137: return "sem permissão - é preciso administrador (-137)";
                default: return "código NVAPI " + rc;
            }
        }
        /// <summary>
        /// Zero is success; any other code throws, with op as the context and Descr's text as the
        /// reason.
        /// </summary>
        static void Check(int rc, string op) { if (rc != 0) throw new Exception(op + ": " + Descr(rc)); }
        /// <summary>
        /// AllocHGlobal memory is not cleared, so every buffer here is zeroed first by copying a
        /// fresh managed array of n zero bytes into it.
        /// </summary>
        static void Zero(IntPtr p, int n) { byte[] z = new byte[n]; Marshal.Copy(z, 0, p, n); }
        /// <summary>
        /// Writes UTF-16 text with no terminator of its own. It caps at 2047 chars, so in a
        /// 4096-byte field that was zeroed beforehand the last char stays 0 and ends the string. A
        /// null string writes nothing.
        /// </summary>
        static void Str(IntPtr p, int off, string s)
        {
            char[] c = (s ?? "").ToCharArray();
            int n = Math.Min(c.Length, 2047);
            if (n > 0) Marshal.Copy(c, 0, p + off, n);
        }

        // ----- sessões -----
        static IntPtr Abrir()
        {
            // The order is initialise, create session, load settings. If loading fails, the
            // session is closed before Check throws, so callers only receive a loaded session,
            // which they must pass to Fechar.
            Check(Funcao<DInit>(0x0150E828).Invoke(), "Inicializar a NVAPI");
            IntPtr s; Check(Funcao<DCreateSession>(0x0694D52E).Invoke(out s), "Abrir sessão do driver");
            int rc = Funcao<DSession>(0x375DBD6B).Invoke(s);
            if (rc != 0) { Fechar(s); Check(rc, "Carregar as configurações do driver"); }
            return s;
        }
        /// <summary>
        /// Swallows every exception so it can run in finally blocks without replacing the exception
        /// already in flight.
        /// </summary>
        static void Fechar(IntPtr s) { try { Funcao<DSession>(0xDAD9CFF8).Invoke(s); } catch { } }

        static IntPtr Base(IntPtr s) { IntPtr p; Check(Funcao<DGetBase>(0xDA8466A0).Invoke(s, out p), "Abrir o perfil global"); return p; }

        /// <summary>
        /// Tries each APP_VERS entry from V1 up. A -9 moves on to the next version; success returns
        /// the profile handle. Any other code, or -9 on all three versions, yields IntPtr.Zero, so
        /// "not found" and errors look the same to callers.
        /// </summary>
        static IntPtr AcharApp(IntPtr s, string exe)
        {
            IntPtr bufNome = Marshal.AllocHGlobal(4096), bufApp = Marshal.AllocHGlobal(APP_BUF);
            try
            {
                Zero(bufNome, 4096); Str(bufNome, 0, exe);
                foreach (int v in APP_VERS)
                {
                    Zero(bufApp, APP_BUF);
                    Marshal.WriteInt32(bufApp, 0, v);                // versão da estrutura (campo version, à frente do nome)
                    IntPtr p; int rc = Funcao<DFindApp>(0xEEE566B2).Invoke(s, bufNome, out p, bufApp);
                    if (rc == 0) return p;                           // achou
                    if (rc != NVAPI_INCOMPATIBLE_STRUCT_VERSION) break;  // não era versão errada: parar
                }
                return IntPtr.Zero;
            }
            finally { Marshal.FreeHGlobal(bufNome); Marshal.FreeHGlobal(bufApp); }
        }

        /// <summary>
        /// Looks up a profile named "BelvaTia - " plus exe first, so repeated calls reuse it; the
        /// profile is created only when that lookup returns nonzero. The exe is then attached as an
        /// application, and the profile handle is returned.
        /// </summary>
        static IntPtr CriarPerfil(IntPtr s, string exe)
        {
            string nomePerfil = "BelvaTia - " + exe;
            IntPtr bufNome = Marshal.AllocHGlobal(4096), info = Marshal.AllocHGlobal(PROF_SIZE), app = Marshal.AllocHGlobal(APP_BUF);
            try
            {
                Zero(bufNome, 4096); Str(bufNome, 0, nomePerfil);
                IntPtr p;
                if (Funcao<DFindProfile>(0x7E4A9A0B).Invoke(s, bufNome, out p) != 0)           // ainda não existe perfil próprio => cria
                {
                    Zero(info, PROF_SIZE);
                    Marshal.WriteInt32(info, 0, PROF_VER);
                    Str(info, 4, nomePerfil);
                    // Offset 4100 is right after the 4-byte version and the 4096-byte name (4 +
                    // 4096); the shared OFF_ID value is reused here only for its number.
                    Marshal.WriteInt32(info, OFF_ID, 1);
                    Check(Funcao<DCreateProfile>(0xCC176068).Invoke(s, info, out p), "Criar o perfil do jogo");
                }

                int rc = -1;
                foreach (int v in APP_VERS)
                {
                    Zero(app, APP_BUF);
                    Marshal.WriteInt32(app, 0, v);
                    Str(app, 8, exe);                                // appName (depois de version e isPredefined)
                    rc = Funcao<DCreateApp>(0x4347A9DE).Invoke(s, p, app);
                    // Stops at the first result that is not a version mismatch, success or not. If
                    // all three versions give -9, rc stays -9 and Check throws.
                    if (rc != NVAPI_INCOMPATIBLE_STRUCT_VERSION) break;
                }
                Check(rc, "Associar " + exe + " ao perfil");
                return p;
            }
            finally { Marshal.FreeHGlobal(bufNome); Marshal.FreeHGlobal(info); Marshal.FreeHGlobal(app); }
        }

        /// <summary>
        /// Reads the name as UTF-16 at offset 4 of the profile info. A nonzero return, an exception
        /// or an empty name all fall back to padrao.
        /// </summary>
        static string NomePerfil(IntPtr s, IntPtr p, string padrao)
        {
            IntPtr info = Marshal.AllocHGlobal(PROF_SIZE);
            try { Zero(info, PROF_SIZE); Marshal.WriteInt32(info, 0, PROF_VER); if (Funcao<DProfileInfo>(0x61CD6FD6).Invoke(s, p, info) == 0) { string n = Marshal.PtrToStringUni(info + 4); if (!string.IsNullOrEmpty(n)) return n; } } catch { }
            finally { Marshal.FreeHGlobal(info); }
            return padrao;
        }

        /// <summary>
        /// A success fills every field, and -160 returns a record with only Id set. Any other code
        /// throws. Raw ints become uint, so a stored -1 reads as 0xFFFFFFFF.
        /// </summary>
        static ZTNvSetting LerSetting(IntPtr s, IntPtr p, uint id)
        {
            IntPtr set = Marshal.AllocHGlobal(SET_SIZE);
            try
            {
                Zero(set, SET_SIZE); Marshal.WriteInt32(set, 0, SET_VER);
                int rc = Funcao<DGetSetting>(0x73BF8338).Invoke(s, p, id, set);
                var lido = new ZTNvSetting { Id = id };
                if (rc == 0)
                {
                    lido.TemValor = true;
                    lido.Local = Marshal.ReadInt32(set, OFF_LOCATION);
                    lido.NoPerfil = lido.Local == 0;                                         // 0 = perfil atual
                    lido.Valor = (uint)Marshal.ReadInt32(set, OFF_CURRENT);
                    lido.TemPadrao = Marshal.ReadInt32(set, OFF_PREDEF_VLD) != 0;
                    lido.Padrao = (uint)Marshal.ReadInt32(set, OFF_PREDEF);
                }
                else if (rc != NVAPI_SETTING_NOT_FOUND) Check(rc, "Ler configuração 0x" + id.ToString("X8"));
                return lido;
            }
            finally { Marshal.FreeHGlobal(set); }
        }

        /// <summary>
        /// Builds a fresh setting record holding only the version, id, type 0 and current value;
        /// every other byte stays zero.
        /// </summary>
        static void Gravar(IntPtr s, IntPtr p, uint id, uint valor)
        {
            IntPtr set = Marshal.AllocHGlobal(SET_SIZE);
            try
            {
                Zero(set, SET_SIZE); Marshal.WriteInt32(set, 0, SET_VER);
                Marshal.WriteInt32(set, OFF_ID, (int)id);
                Marshal.WriteInt32(set, OFF_TYPE, 0);   // todo valor que o SymeBex usa é número
                Marshal.WriteInt32(set, OFF_CURRENT, (int)valor);
                Check(Funcao<DSetSetting>(0x577DD202).Invoke(s, p, set), "Gravar configuração 0x" + id.ToString("X8"));
            }
            finally { Marshal.FreeHGlobal(set); }
        }

        /// <summary>
        /// Changes are written to the driver only here; Aplicar and Restaurar call it once after
        /// all writes, and Ler never does.
        /// </summary>
        static void Salvar(IntPtr s) { Check(Funcao<DSession>(0xFCBC7E14).Invoke(s), "Salvar no driver"); }

        // ----- API pública -----
        public static ZTNvResultado Ler(string alvo, string exe, uint[] ids)
        {
            // Only the exact, case-sensitive string "global" selects the base profile; any other
            // alvo goes through exe.
            IntPtr s = Abrir();
            try
            {
                var r = new ZTNvResultado();
                IntPtr p;
                if (alvo == "global") { p = Base(s); r.PerfilExiste = true; r.Perfil = "Global (todos os jogos)"; }
                else
                {
                    IntPtr perfilApp = AcharApp(s, exe);
                    // A missing profile is not created when reading; the global values are shown
                    // instead and PerfilExiste is false.
                    if (perfilApp == IntPtr.Zero) { p = Base(s); r.PerfilExiste = false; r.Perfil = exe + " ainda sem perfil (mostrando os valores globais)"; }
                    else { p = perfilApp; r.PerfilExiste = true; r.Perfil = NomePerfil(s, p, "Perfil de " + exe); }
                }
                r.Settings = new ZTNvSetting[ids.Length];
                // Each id is read from the one chosen profile, so Settings lines up with ids.
                for (int i = 0; i < ids.Length; i++) r.Settings[i] = LerSetting(s, p, ids[i]);
                return r;
            }
            finally { Fechar(s); }
        }

        public static ZTNvResultado Aplicar(string alvo, string exe, uint[] ids, uint[] valores)
        {
            IntPtr s = Abrir();
            try
            {
                var r = new ZTNvResultado();
                IntPtr p;
                if (alvo == "global") { p = Base(s); r.Perfil = "Global (todos os jogos)"; }
                else
                {
                    IntPtr perfilApp = AcharApp(s, exe);
                    // Unlike Ler, a missing profile is created here, which is why PerfilExiste is
                    // set to true on both branches below.
                    p = perfilApp == IntPtr.Zero ? CriarPerfil(s, exe) : perfilApp;
                    r.Perfil = NomePerfil(s, p, "Perfil de " + exe);
                }
                r.PerfilExiste = true;
                r.Settings = new ZTNvSetting[ids.Length];
                for (int i = 0; i < ids.Length; i++)
                {
                    r.Settings[i] = LerSetting(s, p, ids[i]);                 // captura o original (para reverter depois)
                    // valores is indexed in step with ids, so a shorter array throws
                    // IndexOutOfRangeException. A throw anywhere in the loop skips Salvar.
                    Gravar(s, p, ids[i], valores[i]);
                }
                Salvar(s);
                return r;
            }
            finally { Fechar(s); }
        }

        /// <summary>
        /// existia, valores and ids are parallel arrays. When existia[i] is true, valores[i] is
        /// written back; otherwise the setting is deleted from the profile.
        /// </summary>
        public static void Restaurar(string alvo, string exe, uint[] ids, bool[] existia, uint[] valores)
        {
            IntPtr s = Abrir();
            try
            {
                IntPtr p;
                // Unlike Aplicar, a missing application profile is not created; AcharApp returning
                // zero ends the method below.
                if (alvo == "global") p = Base(s);
                else p = AcharApp(s, exe);
                if (p == IntPtr.Zero) return;                                  // perfil sumiu: nada o que reverter
                for (int i = 0; i < ids.Length; i++)
                {
                    if (existia[i]) Gravar(s, p, ids[i], valores[i]);          // devolve o valor original
                    else
                    {
                        bool apagou = false;
                        // A delete counts as done when it succeeds or the setting was already
                        // absent (-160). An exception or any other code leaves apagou false.
                        try { int rc = Funcao<DDeleteSetting>(0xE4A26362).Invoke(s, p, ids[i]); apagou = (rc == 0 || rc == NVAPI_SETTING_NOT_FOUND); } catch { }
                        if (!apagou) { // não havia antes nem no perfil; só o padrão do app: volta a ele
                            ZTNvSetting cur = LerSetting(s, p, ids[i]);
                            // When the app has no predefined value, the setting is left as it
                            // currently is.
                            if (cur.TemPadrao) Gravar(s, p, ids[i], cur.Padrao);
                        }
                    }
                }
                // Saved once, after every id has been handled; the early return above skips this.
                Salvar(s);
            }
            finally { Fechar(s); }
        }
    }
}
