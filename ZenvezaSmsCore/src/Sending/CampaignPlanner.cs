/*
 * Turns a contact list and a message template into an ordered list of outgoing SMS. It skips
 * contacts already sent, blacklisted, with empty text, or with a phone-and-text pair already seen,
 * and records the skip reason on the contact itself. Build walks the optionally shuffled contacts,
 * renders each text, optionally splits it into single-SMS parts, and then inserts monitor messages
 * to a separate number at progress checkpoints. Limit trims a built plan to a maximum SMS count,
 * drops its monitor messages and calls ResetDelivery on contacts that lost all their messages.
 * Both methods change the caller's contact objects in place.
 */
using Zenveza.Sms.Core.Contacts;
using Zenveza.Sms.Core.Messaging;

namespace Zenveza.Sms.Core.Sending;

/// <summary>Нэг илгээлт (нэг SMS хэсэг + зорилтот хүн).</summary>
public sealed record OutgoingMessage(string Phone, string Text, Contact? Contact, int Part = 1, int PartCount = 1)
{
    /// <summary>Хяналтын (монитор) мессеж үү.</summary>
    public bool IsMonitor => Contact is null;
}

/// <summary>Төлөвлөсөн илгээмжийн тооцоо.</summary>
public sealed record CampaignPlan(
    IReadOnlyList<OutgoingMessage> Messages,
    int Recipients,
    int Blacklisted,
    int Duplicates,
    int AlreadySent,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Counts every planned message, including each split part and each monitor message, so it can
    /// exceed Recipients.
    /// </summary>
    public int SmsCount => Messages.Count;
}

/// <summary>
/// Контактууд болон загвараас илгээх жагсаалт үүсгэнэ.
/// </summary>
public static class CampaignPlanner
{
    public static CampaignPlan Build(
        IEnumerable<Contact> contacts,
        MessageTemplate template,
        CampaignOptions options,
        IReadOnlySet<string>? blacklist = null,
        Random? random = null)
    {
        blacklist ??= new HashSet<string>();
        var messages = new List<OutgoingMessage>();
        var warnings = new List<string>();
        var warnedFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenPairs = new HashSet<(string Phone, string Text)>();

        int recipients = 0, blacklisted = 0, duplicates = 0, alreadySent = 0;

        // Copying to a list means shuffling reorders only this copy, but the contacts inside are
        // the caller's objects and are still modified.
        var pool = contacts.ToList();
        if (options.Shuffle) Shuffle(pool, random ?? Random.Shared);

        foreach (var contact in pool)
        {
            // Contacts already marked Sent are counted and left as they are; every other contact
            // has its delivery state reset before it is checked again.
            if (options.SkipAlreadySent && contact.Status == DeliveryStatus.Sent)
            {
                alreadySent++;
                continue;
            }
            contact.ResetDelivery();

            if (blacklist.Contains(contact.Phone))
            {
                contact.Status = DeliveryStatus.Skipped;
                contact.Error = "Хар жагсаалтад байна";
                blacklisted++;
                continue;
            }

            // A missing field is warned about once per campaign, with names compared
            // case-insensitively.
            foreach (var missing in template.MissingFields(contact))
            {
                if (warnedFields.Add(missing))
                    warnings.Add($"[{missing}] талбар олдсонгүй — загварт хэвээр үлдэнэ.");
            }

            var text = template.Render(contact, options.Render);
            contact.Message = text;

            if (string.IsNullOrWhiteSpace(text))
            {
                contact.Status = DeliveryStatus.Skipped;
                contact.Error = "Мессеж хоосон";
                continue;
            }
            // Duplicates are judged on the phone plus the rendered text, so one phone with two
            // different texts still gets both.
            if (!seenPairs.Add((contact.Phone, text)))
            {
                contact.Status = DeliveryStatus.Skipped;
                contact.Error = "Давхардсан";
                duplicates++;
                continue;
            }

            // Counts contacts, not SMS parts.
            recipients++;
            if (options.LongMessages == LongMessageMode.SeparateMessages)
            {
                var parts = SmsEncoding.SplitIntoSingleMessages(text);
                for (int i = 0; i < parts.Count; i++)
                    messages.Add(new OutgoingMessage(contact.Phone, parts[i], contact, i + 1, parts.Count));
            }
            else
            {
                messages.Add(new OutgoingMessage(contact.Phone, text, contact));
            }
        }

        AddMonitorMessages(messages, options);

        return new CampaignPlan(messages, recipients, blacklisted, duplicates, alreadySent, warnings);
    }

    /// <summary>
    /// Нийт SMS-ийг <paramref name="maxSms"/>-д хүргэнэ. Монитор мессежийг хасаж,
    /// үлдээгүй хүмүүсийн илгээлтийн төлөвийг цэвэрлэнэ.
    /// </summary>
    public static CampaignPlan Limit(CampaignPlan plan, int maxSms)
    {
        var kept =
            plan.Messages.Where(m => !m.IsMonitor).Take(maxSms).ToList();
        // Only non-monitor messages are kept here, so every Contact in this set is non-null.
        var keptContacts = kept.Select(m => m.Contact).ToHashSet();

        foreach (var msg in plan.Messages)
        {
            var contact = msg.Contact;
            // A contact with at least one kept part stays in the plan, even if some of its later
            // parts were cut off.
            if (contact is not null && !keptContacts.Contains(contact))
                contact.ResetDelivery();
        }

        // The Blacklisted, Duplicates, AlreadySent and Warnings values carry over from the
        // original plan unchanged.
        return plan with
        {
            Messages = kept,
            Recipients = keptContacts.Count,
        };
    }

    private static void AddMonitorMessages(List<OutgoingMessage> messages, CampaignOptions options)
    {
        var number = PhoneNumber.Normalize(options.MonitorNumber);
        // If normalizing the number gives null, or there are no checkpoints or no messages, the
        // plan gets no monitor messages.
        if (number is null || options.Checkpoints == MonitorCheckpoints.None || messages.Count == 0)
            return;

        int total = messages.Count;
        // Inserts run from the highest position to the lowest so that each insert does not shift
        // the positions still to come. For total 8, Finish is appended at the end, then inserts go
        // at 6, 4, 2 and 0.
        if (options.Checkpoints.HasFlag(MonitorCheckpoints.Finish))
            messages.Add(new OutgoingMessage(number, $"Zenveza SMS: ilgeelt duuslaa. Niit {total} SMS.", null));
        if (options.Checkpoints.HasFlag(MonitorCheckpoints.ThreeQuarters))
            messages.Insert(total * 3 / 4, new OutgoingMessage(number, $"Zenveza SMS: 75% ({total * 3 / 4}/{total}) ilgeegdlee.", null));
        if (options.Checkpoints.HasFlag(MonitorCheckpoints.Half))
            messages.Insert(total / 2, new OutgoingMessage(number, $"Zenveza SMS: 50% ({total / 2}/{total}) ilgeegdlee.", null));
        if (options.Checkpoints.HasFlag(MonitorCheckpoints.Quarter))
            messages.Insert(total / 4, new OutgoingMessage(number, $"Zenveza SMS: 25% ({total / 4}/{total}) ilgeegdlee.", null));
        if (options.Checkpoints.HasFlag(MonitorCheckpoints.Start))
            messages.Insert(0,
                new OutgoingMessage(number,
                    $"Zenveza SMS: {total} SMS ilgeej ehellee{(options.Shuffle ? " (holison daraallaar)" : "")}.", null));
    }

    /// <summary>
    /// This is a Fisher–Yates shuffle: each position from the end swaps with a random position at
    /// or before it.
    /// </summary>
    private static void Shuffle<T>(IList<T> list, Random random)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = random.Next(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }
}
