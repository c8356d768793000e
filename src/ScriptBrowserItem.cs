using System.ComponentModel;

namespace GarviRia.Operator.UI;

/// <summary>A file of the cloud scripts folder shown in the contents list.</summary>
internal sealed class ScriptBrowserItem : INotifyPropertyChanged
{
    private bool _isSelected;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; init; } = "";
    /// <summary>Path from the scripts root with '/' separators, e.g. "folder/name.gfl".</summary>
    public string RelPath { get; init; } = "";
    public bool IsDir { get; init; }
    public bool IsGfl { get; init; }
    public long Size { get; init; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new(nameof(IsSelected)));
        }
    }
}

/// <summary>The Tag of a scripts folder tree item.</summary>
internal sealed record ScriptNode(string? RelPath, bool IsDir);
