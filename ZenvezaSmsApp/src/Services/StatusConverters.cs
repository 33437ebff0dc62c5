using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Zenveza.Sms.Core.Contacts;

namespace Zenveza.Sms.App.Services;

/// <summary>Илгээлтийн төлөв бүрт өнгө өгнө (жагсаалтын цэг).</summary>
public sealed class StatusToBrushConverter : IValueConverter
{
    /// <summary>
    /// Any status not listed, and a null or non-status value, shows gray.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value switch
    {
        DeliveryStatus.Sending => Brushes.DodgerBlue,
        DeliveryStatus.Sent => Brushes.SeaGreen,
        DeliveryStatus.Failed => Brushes.Crimson,
        DeliveryStatus.Skipped => Brushes.Orange,
        _ => Brushes.Gray,
    };

    /// <summary>
    /// These converters are one-way only.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Илгээлтийн төлөвийг хэрэглэгчид ойлгомжтой текстээр харуулна.</summary>
public sealed class StatusToTextConverter : IValueConverter
{
    /// <summary>
    /// A null or non-status value gives empty text.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is DeliveryStatus status ? ResultExporter.StatusText(status) : string.Empty;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
