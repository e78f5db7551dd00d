/*
 * Converts enums to and from raw strings by forwarding to Chat.RawValues.
 */
namespace Zenvivia.Core.Customization;

public static class RawEnum
{
    public static string Raw<T>(this T value) where T : struct, Enum => Chat.RawValues.RawValue(value);
    public static T? Parse<T>(string raw) where T : struct, Enum => Chat.RawValues.Parse<T>(raw);
}
