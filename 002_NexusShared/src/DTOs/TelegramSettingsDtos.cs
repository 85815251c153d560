/*
 * Telegram settings records: the bot validation result, known chats with the last update id, and
 * the chat-refresh and test-message requests.
 */
namespace Nexus.Shared.DTOs;

public sealed record TelegramValidateResponse(bool Ok, string? Error, TelegramBotInfoDto? Bot);

public sealed record TelegramChatDto(long ChatId, string Title, string Type);

public sealed record TelegramChatListResponse(
    IReadOnlyList<TelegramChatDto> Chats,
    long? LastUpdateId);

public sealed record TelegramRefreshChatsRequest(string BotToken);

public sealed record TelegramSendTestRequest(string Text);
