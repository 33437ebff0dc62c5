/*
 * Pins the text side of sending, starting with MessageTemplate placeholder rendering and
 * Transliterator's Cyrillic-to-Latin conversion and legacy letter repair. It also covers
 * PhoneNumber normalization to an 8-digit local mobile number. SmsEncoding's GSM-7/UCS-2 unit
 * counting and its splitting into single messages complete the set. Most cases are theories whose
 * inputs and expected outputs act as the specification.
 */
using Zenveza.Sms.Core.Contacts;
using Zenveza.Sms.Core.Messaging;

namespace Zenveza.Sms.Core.Tests;

public sealed class MessagingTests
{
    /// <summary>
    /// The fields are built with OrdinalIgnoreCase, so a bracketed name in any case finds its
    /// value.
    /// </summary>
    private static Contact ContactWith(params (string Key, string Value)[] fields) =>
        new("99112233", fields.ToDictionary(f => f.Key, f => f.Value, StringComparer.OrdinalIgnoreCase));

    [Fact]
    public void Template_renders_fields_transliterated_to_one_gsm_sms_and_reports_a_missing_field()
    {
        var contact = ContactWith(("Нэр", "Болд"), ("Дүн", "1,234,500"));
        var template = new MessageTemplate("Сайн байна уу [Нэр]. Таны [Дүн] төгрөгийн төлбөр. [Name]");

        // Transliteration covers the rendered text, field values included, so the whole message
        // fits one GSM-7 SMS. The unknown [Name] is left as typed and is reported by
        // MissingFields.
        var text = template.Render(contact, new RenderOptions { Transliterate = true });

        Assert.Equal("Sain baina uu Bold. Tany 1,234,500 tugrugiin tulbur. [Name]", text);
        Assert.Equal(["Name"], template.MissingFields(contact));
        var info = SmsEncoding.Analyze(text);
        Assert.Equal((SmsCoding.Gsm7, 1), (info.Coding, info.Segments));
    }

    [Fact]
    public void Render_without_transliteration_keeps_cyrillic_trims_and_matches_names_ignoring_case()
    {
        var contact = ContactWith(("Нэр", "Сараа"));
        // Leading spaces and the trailing newline are trimmed and the em dash stays. The missing
        // [Огноо] is kept literally.
        var template = new MessageTemplate("  [нэр], [НЭР] — [Огноо]\n");

        Assert.Equal("Сараа, Сараа — [Огноо]", template.Render(contact, new RenderOptions { Transliterate = false }));
        Assert.Equal(["Огноо"], template.MissingFields(contact));
    }

    [Fact]
    public void Placeholders_are_distinct_single_line_and_at_most_64_characters()
    {
        // [нэр] repeats Нэр without regard to case, [a\nb] spans a line, and the x name is 65
        // characters, so all three are dropped. In [[Код]] the inner pair is taken. The first
        // spelling of a repeated name is the one kept.
        var template = new MessageTemplate($"[Нэр] [нэр] [Дүн] [a\nb] [{new string('x', 65)}] [[Код]]");

        Assert.Equal(["Нэр", "Дүн", "Код"], template.Placeholders);
    }

    [Theory]
    [InlineData("Сайн байна уу", "Sain baina uu")]
    [InlineData("Таны", "Tany")]
    [InlineData("төгрөгийн", "tugrugiin")]
    [InlineData("Чингис", "Chingis")]
    [InlineData("ЧИНГИС ХААН", "CHINGIS HAAN")]
    [InlineData("Ё", "Yo")]
    [InlineData("объект", "obyekt")]
    [InlineData("Юу? SMS 5%", "Yuu? SMS 5%")]
    public void ToLatin_transliterates_mongolian_cyrillic(string cyrillic, string latin) =>
        Assert.Equal(latin, Transliterator.ToLatin(cyrillic));

    [Theory]
    [InlineData("Єнгє Їнэ їл", "Өнгө Үнэ үл")]
    [InlineData("", "")]
    public void FixLegacyEncoding_restores_mongolian_letters_of_old_fonts(string legacy, string fixedText) =>
        Assert.Equal(fixedText, Transliterator.FixLegacyEncoding(legacy));

    /// <summary>
    /// Accepted forms are a +976, 00976 or (976) prefix, separators of space, dash, dot or no-break
    /// space, and a trailing .0 from spreadsheet numbers. Dates, 49112233, seven digits, another
    /// country code and trailing letters all give null.
    /// </summary>
    [Theory]
    [InlineData("99112233", "99112233")]
    [InlineData("+976 9911 2233", "99112233")]
    [InlineData("00976-9911-2233", "99112233")]
    [InlineData("(976) 5511.2233", "55112233")]
    [InlineData("99112233.0", "99112233")]
    [InlineData("9911\u00A02233", "99112233")]
    [InlineData(null, null)]
    [InlineData("  ", null)]
    [InlineData("2024-05-01", null)]
    [InlineData("01.05.2024", null)]
    [InlineData("49112233", null)]
    [InlineData("9911223", null)]
    [InlineData("+7 9911 2233", null)]
    [InlineData("9911-2233 x", null)]
    public void Normalize_gives_the_8_digit_local_mobile_number_or_null(string? raw, string? expected) =>
        Assert.Equal(expected, PhoneNumber.Normalize(raw));

    [Theory]
    [InlineData("99112233, +97699112233; 88112233\n12345\t95112233\r\n99112233", "99112233 88112233 95112233")]
    [InlineData("9911 2233", "")]
    [InlineData(null, "")]
    public void ParseMany_splits_normalizes_and_drops_duplicates_in_order(string? text, string expected) =>
        Assert.Equal(expected, string.Join(' ', PhoneNumber.ParseMany(text)));

    [Theory]
    [InlineData("", 1, SmsCoding.Gsm7, 0, 0, 160, "0/160 · 0 SMS · GSM-7")]
    [InlineData("a", 160, SmsCoding.Gsm7, 160, 1, 0, "160/160 · 1 SMS · GSM-7")]
    [InlineData("a", 161, SmsCoding.Gsm7, 161, 2, 145, "161/306 · 2 SMS · GSM-7")]
    [InlineData("€5", 1, SmsCoding.Gsm7, 3, 1, 157, "3/160 · 1 SMS · GSM-7")]
    [InlineData("а", 70, SmsCoding.Ucs2, 70, 1, 0, "70/70 · 1 SMS · Unicode")]
    [InlineData("а", 71, SmsCoding.Ucs2, 71, 2, 63, "71/134 · 2 SMS · Unicode")]
    [InlineData("😀", 1, SmsCoding.Ucs2, 2, 1, 68, "2/70 · 1 SMS · Unicode")]
    public void Analyze_counts_units_segments_and_room_left(string piece, int count, SmsCoding coding, int units, int segments, int remaining, string display)
    {
        var info = SmsEncoding.Analyze(string.Concat(Enumerable.Repeat(piece, count)));

        Assert.Equal((coding, units, segments, remaining), (info.Coding, info.Units, info.Segments, info.Remaining));
        Assert.Equal(display, info.ToString());
    }

    [Theory]
    [InlineData("Sain baina uu", "", 160)]
    [InlineData("Сайн байна уу", "", 70)]
    [InlineData("Sain baina uu", " ө", 70)]
    public void Split_fills_single_messages_on_word_boundaries_with_one_limit_for_the_whole_text(string words, string suffix, int limit)
    {
        // Thirty copies joined by spaces must split on the spaces, so joining the parts with one
        // space gives the text back. One Cyrillic ө at the end forces UCS-2 limits on every part,
        // not just the last, which is why the third case expects 70. Every full part stays within
        // 6 units of the limit.
        var text = string.Join(' ', Enumerable.Repeat(words, 30)) + suffix;

        var parts = SmsEncoding.SplitIntoSingleMessages(text);

        Assert.True(parts.Count > 1);
        Assert.All(parts.SkipLast(1), p => Assert.InRange(SmsEncoding.Analyze(p).Units, limit - 6, limit));
        Assert.InRange(SmsEncoding.Analyze(parts[^1]).Units, 1, limit);
        Assert.Equal(text, string.Join(' ', parts));
    }

    [Fact]
    public void Split_cuts_overlong_words_by_units_and_lets_the_rest_start_the_next_piece()
    {
        // Leading and trailing spaces are dropped. A 400-character word is cut into 160-unit
        // pieces, and its last 80 characters start the next piece together with " tail". Eighty
        // euro signs already make 160 units, so the run of x starts a new piece even though no
        // space separates them.
        Assert.Equal(["short"], SmsEncoding.SplitIntoSingleMessages("  short "));
        Assert.Equal([new string('x', 160), new string('x', 160), new string('x', 80) + " tail"],
            SmsEncoding.SplitIntoSingleMessages(new string('x', 400) + " tail"));
        Assert.Equal([new string('€', 80), new string('x', 100)],
            SmsEncoding.SplitIntoSingleMessages(new string('€', 80) + new string('x', 100)));
        // A word shorter than 160 characters but over 160 units is still cut, not overrun.
        Assert.Equal([new string('€', 80), new string('€', 20)],
            SmsEncoding.SplitIntoSingleMessages(new string('€', 100)));
    }
}
