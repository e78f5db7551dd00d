using System.Collections.Generic;
using Zenvivia.UI.Chat;

namespace Zenvivia.UI.QuickInput;

/// <summary>
/// What the palette hands to the agent. A record so equality over the three fields is the whole
/// story — the tests use that rather than asserting field by field.
/// </summary>
/// <param name="Text">The user's own words.</param>
/// <param name="Selection">The editor selection when a <c>$(selection)</c> chip is attached; otherwise null. Carried separately from <paramref name="Text"/>.</param>
/// <param name="Files">Picked files, in pick order.</param>
public sealed record QuickInputRequest(
    string Text,
    string? Selection,
    IReadOnlyList<PickedFile> Files);
