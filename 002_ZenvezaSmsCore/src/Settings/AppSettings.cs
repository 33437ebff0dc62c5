namespace Zenveza.Sms.Core.Settings;

/// <summary>Интерфэйсийн өнгөний горим.</summary>
public enum AppTheme
{
    /// <summary>
    /// Values are explicit so that stored settings keep their meaning if members are reordered.
    /// </summary>
    System = 0,

    Light = 1,

    Dark = 2
}

/// <summary>Нууц утгыг хамгаалах гэрээ.</summary>
public interface ISecretProtector
{
    /// <summary>Энгийн текстийг хамгаална.</summary>
    string Protect(string plainText);

    /// <summary>Хамгаалсан утгыг буцааж задлана.</summary>
    string Unprotect(string protectedText);
}

/// <summary>Тохиргоог хадгалах сан.</summary>
public interface ISettingsStore
{
    /// <summary>Одоогийн тохиргоо.</summary>
    AppSettings Current { get; }

    /// <summary>Тохиргоог хадгална.</summary>
    void Save();

    /// <summary>Тохиргоо хадгалагдсаны дараа үүснэ.</summary>
    event EventHandler? Saved;
}
