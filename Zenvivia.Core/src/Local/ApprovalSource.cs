namespace Zenvivia.Core.Local;

/// <summary>Who let an action run: the user, a stored rule, the mode; the last three are screen-control sources.</summary>
public enum ApprovalSource { User, Rule, Mode, Trusted, Yes, Biometric }
