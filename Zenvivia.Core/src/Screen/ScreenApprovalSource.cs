namespace Zenvivia.Core.Screen;

using Zenvivia.Core.Chat;

/// <summary>Who let an action through: the person, a fixed rule, or the level the person chose.</summary>
public enum ScreenApprovalSource { User, Rule, Mode }

public static class ScreenApprovalSources
{
    /// <summary>The source its wire name names, or null for anything else.</summary>
    public static ScreenApprovalSource? Parse(string? text) => RawValues.Parse<ScreenApprovalSource>(text);
}

/// <summary>How a journaled call ended.</summary>
public enum ScreenJournalOutcome { Ok, Denied, Failed }

/// <summary>The person's decision on a review request.</summary>
public enum ScreenDecision { Approve, Deny }

/// <summary>How far a decision reaches: this request only.</summary>
public enum ScreenApprovalMode { Once }
