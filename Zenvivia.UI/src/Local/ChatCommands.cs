using System.Diagnostics.CodeAnalysis;

namespace Zenvivia.UI.Local;

/// <summary>
/// The device and folder the chat's commands act on; both unset when off.
/// </summary>
public sealed record
ChatCommands
(
   string?
   DeviceId = null,

   string?
   FolderId = null)
{
   /// <summary>
   /// A shared instance with both ids null. Being a record, it equals any new ChatCommands().
   /// </summary>
   public static
   ChatCommands
   Off
   { get; }
   = new();
}
