/*
 * Pairs a ColumnRole value with the name shown for it.
 */
using Zenveza.Sms.Core.Contacts;

namespace Zenveza.Sms.App.ViewModels;

public sealed record RoleOption(ColumnRole Role, string Name);
