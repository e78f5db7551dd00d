using System.Linq;

namespace Zenvivia.Core.Screen;

/// <summary>What a reader is told an irreversible action may do.</summary>
public static class IrreversibleKinds
{
  /// <summary>
  /// Every kind other than Delete, Pay and Send gets the publishing wording.
  /// </summary>
  public static string Consequence(this IrreversibleKind kind) => kind switch
  {
    IrreversibleKind.Delete => "может удалить данные",
    IrreversibleKind.Pay => "может потратить деньги",
    IrreversibleKind.Send => "может отправить что-то от вашего имени",
    _ => "может опубликовать что-то от вашего имени",
  };
}

/// <summary>What a control's own words say it will do that cannot be taken back.</summary>
public static class Irreversible
{
  /// <summary>The first kind whose words the texts match, or <c>null</c> when none does.</summary>
  public static IrreversibleKind? Classify(System.Collections.Generic.IEnumerable<string> texts)
  {
    // Words of all texts are pooled, so a word in any one of them counts.
    var words = texts.SelectMany(text => ScreenText.Words(text)).ToList();
    if (words.Count == 0) return null;
    // Rules order is priority, and the first matching kind wins. "Send money" matches Pay before
    // the bare word "send" can match Send.
    foreach (var (kind, keywords) in Rules)
      if (keywords.Matches(words)) return kind;
    return null;
  }

  /// <summary>Whether the texts read as a cancel and say nothing irreversible at the same time.</summary>
  public static bool IsCancelLike(System.Collections.Generic.IEnumerable<string> texts)
  {
    var list = texts.ToList();
    var words = list.SelectMany(text => ScreenText.Words(text)).ToList();
    // "Close and delete" holds a cancel word, but Classify finds Delete, so it is not a cancel.
    return words.Count > 0 && CancelWords.Matches(words) && Classify(list) == null;
  }

  static readonly (IrreversibleKind Kind, KeywordSet Words)[] Rules =
  [
    (IrreversibleKind.Delete, new KeywordSet(
      ["delete", "deletes", "remove", "removes", "erase", "trash", "discard", "empty", "destroy", "wipe", "reset", "uninstall", "revert", "стереть", "сотрите"],
      ["удал", "очист", "уничтож", "корзин", "сброс", "сбрасыв", "стира"],
      ["не сохранять", "don t save", "dont save", "без сохранения"])),
    (IrreversibleKind.Pay, new KeywordSet(
      ["pay", "buy", "purchase", "checkout", "subscribe", "donate"],
      ["оплат", "заплат", "купит", "куплю", "покуп", "приобр", "заказат", "закажи", "оформит", "подписат", "пожертв", "пополн"],
      ["place order", "order now", "complete order", "pay now", "buy now", "send money", "transfer money", "перевести деньги", "перевод денег", "перевод средств"])),
    (IrreversibleKind.Send, new KeywordSet(
      ["send", "sends", "sending", "submit", "submits"],
      ["отправ", "отошл", "послат", "пошли"],
      null)),
    (IrreversibleKind.Publish, new KeywordSet(
      ["publish", "post", "tweet", "repost"],
      ["опубликов", "публик", "выложит", "размест", "запост", "твитн"],
      ["go live"])),
  ];

  static readonly KeywordSet CancelWords = new(
    ["cancel", "no", "close", "back", "dismiss", "нет"],
    ["отмен", "закрыт", "назад"],
    ["не сейчас", "not now"]);
}

/// <summary>Marking a press or a key chord that is a Paste.</summary>
public static class PasteRule
{
  public const string Reason = "Вставка возьмёт из буфера обмена то, что положил туда не ассистент.";

  /// <summary>
  /// Whether an element is a Paste, judged from its words: one that mentions "paste", or whose words
  /// begin with "вставить" alone or followed by "и".
  /// </summary>
  public static bool IsPaste(System.Collections.Generic.IEnumerable<string> texts)
  {
    // Folded so it compares with what Words returns.
    var command = ScreenText.Folded("вставить");
    var connector = ScreenText.Folded("и");
    foreach (var text in texts)
    {
      var words = ScreenText.Words(text);
      // "paste" anywhere in any text is enough.
      if (words.Contains("paste")) return true;
      // Only the first word counts: "вставить ссылку" and a text where "вставить" comes later are
      // not a Paste.
      if (words.Count is 0 || words[0] != command) continue;
      // "вставить" alone is a Paste, and so is "вставить и отправить".
      if (words.Count == 1 || words[1] == connector) return true;
    }
    return false;
  }

  public static bool IsPaste(KeyChord chord) => chord.HasPrimary && chord.IsKey('v');
}
