namespace Zenvivia.Core.Agents;

/// <summary>The one-time deep link an account hands a bot to prove which account it is.</summary>
public sealed record PairingLink(string Url, int ExpiresIn);

/// <summary>The chat bot a confirmed pairing connected, with the one-time deep link it came through.</summary>
public sealed record BotConnectResult(ChannelBot Bot, string? DeepLink = null);
