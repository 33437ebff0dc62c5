namespace Zenveza.Sms.Core.Contacts;

/// <summary>Import хийхээс өмнө хэрэглэгчид харуулах Excel sheet-ийн эхний хэсэг. Мөрүүд яг ирсэн дарааллаар.</summary>
public sealed record SheetPreview(
    string SheetName,
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    int FirstRow,
    int LastRow);
