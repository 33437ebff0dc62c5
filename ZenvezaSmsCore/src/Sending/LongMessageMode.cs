namespace Zenveza.Sms.Core.Sending;

/// <summary>Урт мессежийг илгээх арга.</summary>
public enum LongMessageMode
{
    /// <summary>Хэсгүүдийг холбосон нэг урт SMS болгон илгээнэ.</summary>
    Concatenated = 0,

    /// <summary>Хэсэг бүрийг тусдаа SMS болгон илгээнэ.</summary>
    SeparateMessages = 1
}
