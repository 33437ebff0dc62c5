/*
 * Describes one column by a fixed letter and sample plus an editable header and role, whose
 * changes are observable.
 */
using Zenveza.Sms.Core.Contacts;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zenveza.Sms.App.ViewModels;

public sealed partial class ColumnSetting : ObservableObject
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title))] private string _header = string.Empty;
    [ObservableProperty] private ColumnRole _role;

    public required string Letter { get; init; }
    public required string Sample { get; init; }

    /// <summary>
    /// A blank header falls back to a label with only the letter; Letter "B" with Header "Phone"
    /// gives "B · Phone".
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(Header) ? $"Багана {Letter}" : $"{Letter} · {Header}";
}
