namespace Zenveza.Sms.Core.Contacts;

/// <summary>Файлаас уншсан үр дүн.</summary>
/// <param name="Contacts">Хүлээн авагчдын жагсаалт (мөр бүрд нэг).</param>
/// <param name="RowsRead">Файлаас уншигдсан нийт мөрийн тоо.</param>
/// <param name="RowsWithoutPhone">Утасны дугааргүй эсвэл буруу дугаартай мөрүүд.</param>
/// <param name="Warnings">Уншилтын үеийн анхааруулгууд.</param>
public sealed record ImportResult(
    IReadOnlyList<Contact> Contacts,
    int RowsRead,
    int RowsWithoutPhone,
    IReadOnlyList<string> Warnings);
