using Zenvivia.Core.Agents;

namespace Zenvivia.UI.Agents;

/// <summary>
/// Какая вкладка настроек открыта и какой вопрос о несохранённом черновике к ней относится.
/// </summary>
internal sealed record SettingsSheet(SettingsSheetKind Kind, DraftQuestion Question = DraftQuestion.Leave);
