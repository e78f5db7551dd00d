using System.Runtime.CompilerServices;

namespace Zenvivia.Core.Local;

/// <summary>
/// То, о чём спрашиваем, с тем, что видит знак пользователя: кусок пути или чей-то текст целиком, и всё разложено, чтобы сетка могла
/// нарисовать запрос, не разбирая текст обратно.
/// <br/>
///
/// What is being asked about, with the same fields the user's sign carries: a path fragment or someone else's whole text, and
/// everything split apart so the grid can draw the request without parsing the text back together.
/// </summary>
public abstract record PermissionSubject
{
    /// <summary>
    /// Чтение пути. `LooksSecret` — из той же проверки, которой обёрнут сами инструменты: запрос про файл ключей не выглядит как запрос
    /// про обычный файл, и модели незачем именно об этом узнавать заранее.
    /// <br/>
    ///
    /// Reading a path. `LooksSecret` comes from the same check the tools themselves use: a request about the keys file does not look
    /// like a request about an ordinary file, and the model has no use for being told that ahead of time.
    /// </summary>
    public sealed record Read(string Path, bool LooksSecret) : PermissionSubject;

    /// <summary>
    /// Writing a path. Unlike Read it carries no secret flag, so two writes to the same path are
    /// always the same subject.
    /// </summary>
    public sealed record Write(string Path) : PermissionSubject;

    /// <summary>
    /// Команда с её средой.
    /// <br/>
    ///
    /// A command with its environment.
    /// </summary>
    public sealed record Command(string Text, IReadOnlyDictionary<string, string> Environment) : PermissionSubject
    {
        /// <summary>
        /// Starts with an empty environment, which equals any other Command with the same text and
        /// an empty environment.
        /// </summary>
        public Command(string text)
            : this(text, new Dictionary<string, string>())
        {
        }

        /// <summary>
        /// Среда в равенстве и хэше значений: две подстановки одного ключа с разными значениями обязаны считаться разными запросами, иначе
        /// сетка держала бы одно согласие за будто бы то же самое.
        /// <br/>
        ///
        /// The environment is compared by value: two substitutions of the same key with different values must be different
        /// requests, or the grid would keep one grant for what only looks the same.
        /// </summary>
        public bool Equals(Command? other)
        {
            // Equal counts plus every key found with an equal value means the same key set, in any
            // order: {A=1,B=2} equals {B=2,A=1}, while {A=1} does not equal {A=2}. Keys are looked
            // up with the other dictionary's comparer, and values are compared ordinally.
            return other is not null
                   && Text == other.Text
                   && Environment.Count == other.Environment.Count
                   && Environment.All(pair => other.Environment.TryGetValue(pair.Key, out var value) && value == pair.Value);
        }

        /// <summary>
        /// This stays consistent with Equals, since equal commands always have the same text.
        /// Commands that differ only in their environment share a hash and are told apart by
        /// Equals.
        /// </summary>
        public override int GetHashCode()
        {
            // Хэш только по тексту команды: среда сравнивается в Equals.
            // The hash uses only the command text: the environment is compared in Equals.
            return Text.GetHashCode(StringComparison.Ordinal);
        }
    }

    protected PermissionSubject()
    {
    }

    /// <summary>
    /// Copy constructor used by `with` on derived records. The base holds no state, so it copies
    /// nothing.
    /// </summary>
    protected PermissionSubject(PermissionSubject original)
    {
    }
}

/// <summary>
/// Итог сетки: согласие не требуется, спросить, или отказать вместе с ошибкой для модели.
/// <br/>
///
/// The grid's verdict: no consent needed, ask, or refuse together with the error for the model.
/// </summary>
public abstract record PermissionVerdict
{
    /// <summary>
    /// Общий исход без диалога: дозволено заранее, одобрено клиентом только что, отказано уже кем-то из уровней исполнительной части или
    /// единственным, что оставалось дополнять.
    /// <br/>
    ///
    /// The shared outcome without a dialog: allowed ahead of time, just decided by the client, refused by a level below or left with
    /// nothing to add.
    /// </summary>
    public sealed record Allow(ApprovalSource By) : PermissionVerdict;

    /// <summary>
    /// Вопрос клиенту. `CanRemember` — запомнить решение имеет смысл только там, где за записью стоит правило, которое можно
    /// выучить.
    /// <br/>
    ///
    /// The question for the client. `CanRemember` — remembering the decision only makes sense where a rule stands behind the
    /// record that can be learned.
    /// </summary>
    public sealed record Ask(bool CanRemember) : PermissionVerdict;

    /// <summary>
    /// Отказ с источником и ошибкой.
    /// <br/>
    ///
    /// Refusal with its source and error.
    /// </summary>
    public sealed record Deny(ApprovalSource By, ActionError Error) : PermissionVerdict;
}

/// <summary>
/// Правило без начала команды или без пути подошло бы ко всему, поэтому такое правило отвергается.
/// <br/>
///
/// A rule without a command prefix or a path would match everything, so such a rule is rejected.
/// </summary>
public sealed class PermissionRuleException()
    : Exception("Правило без начала команды или без пути подошло бы ко всему.");
