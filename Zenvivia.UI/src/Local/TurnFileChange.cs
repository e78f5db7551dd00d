/*
 * Immutable record pairing a path with the TextDiff lines describing its change.
 */
using System.Collections.Generic;

namespace Zenvivia.UI.Local;

public sealed record TurnFileChange(string Path, IReadOnlyList<TextDiff.Line> Lines);
