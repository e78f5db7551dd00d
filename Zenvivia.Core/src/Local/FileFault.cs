namespace Zenvivia.Core.Local;

/// <summary>Why a no-follow file operation failed.</summary>
public enum FileFault { NotFound, NotDirectory, Link, AccessDenied, TooBig, IsDirectory, Invalid, Other }
