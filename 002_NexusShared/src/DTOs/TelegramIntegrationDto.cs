namespace Nexus.Shared.DTOs;

/// <summary>
/// Integracja Telegram — „GET" zawsze maskuje token do <see cref="TokenIsSet"/> (bool).
/// Surowy <c>BotToken</c> nie istnieje w żadnym modelu zwracanym z kontrolera.
/// </summary>
public sealed record TelegramIntegrationDto(
    bool Enabled,
    bool TokenIsSet,
    long? ChatId,
    string? ChatTitle,
    bool SendAllEvents,
    TelegramEventKinds EventKinds,
    IReadOnlyList<string> EventKeys,
    IReadOnlyList<TelegramNotificationGroupDto> EventCatalog);

/// <summary>
/// Szczegółowa konfiguracja trójstronicowego modułu Telegram.
/// <c>BotToken</c> jest opcjonalny (null / blank = zachowaj obecny zaszyfrowany token), żeby operatorzy
/// tylko przełączający <c>Enabled</c> lub zmieniający <c>ChatId</c> nie musieli ponownie wklejać tokena.
/// </summary>
public sealed record UpdateTelegramIntegrationRequest(
    bool Enabled,
    string? BotToken,
    long? ChatId,
    string? ChatTitle,
    bool SendAllEvents,
    TelegramEventKinds EventKinds,
    IReadOnlyList<string>? EventKeys = null)
{
    /// <summary>
    /// Replaces the record's generated member listing so ToString never prints the raw token;
    /// returning true tells ToString members were written. A sealed record requires this private
    /// signature.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("Enabled = ");
        builder.Append(Enabled.ToString());
        builder.Append(", BotToken = ");
        // A null or empty token prints as is, anything else as ***, so logs show only whether a
        // token was sent.
        builder.Append(string.IsNullOrEmpty(BotToken) ? BotToken : "***");
        builder.Append(", ChatId = ");
        builder.Append(ChatId.ToString());
        builder.Append(", ChatTitle = ");
        builder.Append(ChatTitle);
        builder.Append(", SendAllEvents = ");
        builder.Append(SendAllEvents.ToString());
        builder.Append(", EventKinds = ");
        builder.Append(EventKinds.ToString());
        builder.Append(", EventKeys = ");
        // Appending as object prints the list's own ToString, not each key.
        builder.Append((object?)EventKeys);
        return true;
    }
}
