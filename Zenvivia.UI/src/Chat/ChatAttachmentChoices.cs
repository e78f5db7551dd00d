/*
 * Models a question an agent puts to the user mid-chat, answered by picking a choice, typing text
 * or attaching a file. Each QuestionChoice binds its own value into a command that calls the
 * answer callback it was given. PendingQuestion holds those choices and an optional skip, and
 * derives its title, attach label and hint from its kind and whether any choices exist.
 */
namespace Zenvivia.UI.Chat;

public sealed class QuestionChoice
{
	public QuestionChoice(string value, string title, Action<string> answer)
	{
		Value = value;
		Title = title;
		// The value is captured here, so each choice's command hands the callback its own value.
		AnswerCommand = new Design.Command(() => answer(value));
	}

	public string Value { get; }
	public string Title { get; }
	public string? Detail { get; init; }
	public string? ModelId { get; init; }
	public MediaContent? Preview { get; init; }
	public bool HasDetail => Detail is { Length: > 0 };
	public bool HasModelIcon => ModelId is not null;
	public bool HasPreview => Preview is not null;
	public Design.Command AnswerCommand { get; }
}

public sealed class PendingQuestion
{
	public PendingQuestion(string id, string prompt, QuestionKind kind, Action attach)
	{
		Id = id;
		Prompt = prompt;
		Kind = kind;
		// Defaults to no choices with free text allowed; an object initializer can override both.
		Choices = [];
		AllowsFreeText = true;
		AttachCommand = new Design.Command(attach);
	}

	public string Id { get; }
	public string Prompt { get; }
	public QuestionKind Kind { get; }
	public IReadOnlyList<QuestionChoice> Choices { get; init; }
	public bool AllowsFreeText { get; init; }
	public QuestionChoice? Skip { get; init; }
	public Design.Command AttachCommand { get; }
	public bool HasChoices => Choices.Count > 0;
	public bool IsFile => Kind == QuestionKind.File;
	public bool HasSkip => Skip is not null;
	public string Title => Kind switch
	{
		QuestionKind.Question => "Агент ждёт ответа",
		QuestionKind.ImageModel => "Выберите модель для изображения",
		QuestionKind.VideoModel => "Выберите модель для видео",
		_ => Prompt
	};
	/// <summary>
	/// With no choices this is the first file; with choices it replaces them.
	/// </summary>
	public string AttachTitle => Choices.Count == 0 ? "Приложить файл" : "Загрузить другое";
	/// <summary>
	/// For example, a Question with free text off asks for one option, and a model question with
	/// zero choices says none are available; null hides the hint.
	/// </summary>
	public string? Hint => Kind switch
	{
		QuestionKind.Question => AllowsFreeText ? "Или ответьте своими словами в поле ниже." : "Выберите один из вариантов.",
		QuestionKind.File => "Приложите один файл и отправьте его без текста.",
		_ => Choices.Count == 0 ? "Нет доступных моделей. Остановите ответ и попробуйте позже." : null
	};
	public bool HasHint => Hint is not null;
}
