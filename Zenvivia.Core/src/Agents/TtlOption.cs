/*
 * Pairs an optional number of days with its display label.
 */
namespace Zenvivia.Core.Agents;

public sealed record TtlOption(int? Days, string Label);
