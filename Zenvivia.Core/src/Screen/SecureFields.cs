using System.Linq;

namespace Zenvivia.Core.Screen;

/// <summary>Decides when a field's owner marked it as protected, from what its own accessibility offers.</summary>
public static class SecureFields
{
  /// <summary>What a field's kind means to the model reading it.</summary>
  public static SecretKind? Kind(ElementAttributes attributes)
  {
    // A secure role or subrole is enough by itself.
    if (attributes.Role == "AXSecureTextField" || attributes.Subrole == "AXSecureTextField") return SecretKind.SecureField;
    if (attributes.RoleDescription is { } roleDescription)
    {
      var words = ScreenText.Words(roleDescription);
      if (words.Contains("secure") || words.Any(word => word.StartsWith(RolePrefixWord, System.StringComparison.Ordinal))) return SecretKind.SecureField;
    }
    // A text field that did not declare a secure role is judged by what it asks for. Only ever asked
    // of a field whose role is a text input: asked of anything else, the same words would hide a menu
    // item or a web link that merely mentions one.
    if (!attributes.IsTextInput) return null;
    // Null texts are skipped. A secret word in any of title, label, placeholder, identifier or
    // help marks the field.
    var description = string.Join(" ", new[] { attributes.Title, attributes.Label, attributes.Placeholder, attributes.Identifier, attributes.Help }.Where(text => text != null));
    return SecretWords.MatchesText(description) ? SecretKind.LabelledSecret : null;
  }

  static readonly KeywordSet SecretWords = new(
    ["password", "passwd", "passcode", "passphrase", "pin", "пин", "cvv", "cvc", "cvv2", "cvc2", "otp", "secret", "token", "токен", "пинкод"],
    ["парол", "одноразов", "секретн"],
    ["код подтверждения", "код безопасности", "код из смс", "код из sms", "verification code", "security code", "one time code", "api key", "private key", "seed phrase", "recovery phrase", "кодовое слово", "pin код", "пин код"]);

  static readonly string RolePrefixWord = ScreenText.Folded("защищ");
}
