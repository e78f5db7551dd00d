using System.Text.Json.Serialization;

namespace Zenvivia.UI.Local;

/// <summary>
/// Компьютер этой учётной записи — ровно то, что о нём знает сервер.
///
/// Модель не знает про сеть: список пришёл или облако не ответило — снаружи.
/// </summary>
public sealed record DeviceRecord(
    string Id,
    string Name,
    string? RunnerId = null);
