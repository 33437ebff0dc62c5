namespace Zenveza.Sms.Core.Messaging;

/// <summary>Загварыг бөглөх тохиргоо.</summary>
public sealed record RenderOptions
{
    /// <summary>Кирилл текстийг латин үсэгт хөрвүүлэх эсэх.</summary>
    public bool Transliterate { get; init; } = true;
}
