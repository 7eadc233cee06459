/*
 * Base for live rows. A subclass calls Set from a field-backed setter, which assigns and notifies
 * only on a real change, or calls Raise to announce a name directly.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BelvaTia.Models;

/// <summary>Base das linhas vivas (listados que atualizam estado/status sem
/// recriar o item).</summary>
public abstract class LinhaBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills nome with the calling property's name, so a setter passes no string.
    /// </summary>
    protected void Set<T>(ref T campo, T valor, [CallerMemberName] string? nome = null)
    {
        // Uses the default equality comparer, so writing an equal value returns early and raises
        // nothing.
        if (EqualityComparer<T>.Default.Equals(campo, valor)) return;
        campo = valor;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));
    }

    protected void Raise(string nome) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));
}
