/*
 * Immutable record carrying a Telegram bot's username and first name.
 */
namespace Nexus.Shared.DTOs;

public sealed record TelegramBotInfoDto(string Username, string FirstName);
