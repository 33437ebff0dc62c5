using System.CodeDom.Compiler;
using Zenveza.Sms.Core.Contacts;
using CommunityToolkit.Mvvm.ComponentModel;
using Wpf.Ui.Controls;

namespace Zenveza.Sms.App.ViewModels;

/// <summary>
/// Pairs a column role with the name shown for it in the list.
/// </summary>
public sealed record RoleOption(ColumnRole Role, string Name);
