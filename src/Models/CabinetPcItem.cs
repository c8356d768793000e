/*
 * A bindable row of the cabinet's PC list. Index, Ip, Country and IsOnline go through Set, which
 * raises PropertyChanged only when the value really changes, so a feed that repeats the same data
 * leaves bound views alone. Name and Hwid are plain properties and raise nothing.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GarviRia.Operator.Models;

/// <summary>One of the operator's PCs in the cabinet's list (GET api/account/pcs).</summary>
public sealed class CabinetPcItem : INotifyPropertyChanged
{
    private int _index;
    private string _ip = "";
    private string _country = "";
    private bool _isOnline;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; set; } = "";
    public string Hwid { get; set; } = "";

    /// <summary>Position in the server's order, 1..n; set by the cabinet.</summary>
    public int Index { get => _index; set => Set(ref _index, value); }
    /// <summary>
    /// A null from the server is stored as "", so Ip and Country are never null.
    /// </summary>
    public string Ip { get => _ip; set => Set(ref _ip, value ?? ""); }
    public string Country { get => _country; set => Set(ref _country, value ?? ""); }
    public bool IsOnline { get => _isOnline; set => Set(ref _isOnline, value); }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Setting IsOnline to true twice raises the event only the first time.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        // CallerMemberName fills name with the calling property's name, for example "Ip".
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
