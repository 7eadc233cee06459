using System;

namespace BelvaTia.Services;

/// <summary>Sessão expirou; o usuário precisa entrar na conta de novo.</summary>
public class SessaoExpiradaException : InvalidOperationException
{
    /// <summary>
    /// Fixed message shown to the user. The base type lets existing InvalidOperationException
    /// handlers catch it.
    /// </summary>
    public SessaoExpiradaException() : base("Sua sessão expirou. Entre na conta de novo.") { }
}
