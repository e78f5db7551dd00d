/*
 * Pairs a speed value with the OrbOptions used alongside it.
 */
namespace Zenvivia.UI.Design;

internal sealed record OrbPreset(double Speed, OrbOptions Options);
