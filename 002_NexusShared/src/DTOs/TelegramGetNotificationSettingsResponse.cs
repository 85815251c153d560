/*
 * Immutable records for notification settings: groups holding read-only lists of events.
 */
using System.Collections.Generic;

namespace Nexus.Shared.DTOs;

public sealed record TelegramNotificationGroupDto(
    string Key,
    string Title,
    string Description,
    IReadOnlyList<TelegramNotificationEventDto> Events);

/// <summary>
/// Each event pairs its key with a TelegramEventKinds value.
/// </summary>
public sealed record TelegramNotificationEventDto(
    string Key,
    string Title,
    string Description,
    TelegramEventKinds LegacyKind,
    bool DefaultEnabled,
    bool Advanced);
