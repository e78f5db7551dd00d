namespace Zenvivia.Core.Screen;

// The request vocabulary of the screen_* tools. Member names are the wire strings (snake_case), and
// the first member of each is the default a missing field takes.

/// <summary>What screen_press asks an element to do.</summary>
public enum ElementAction { Press, Open, Menu, Show, Increment, Decrement, Confirm, Cancel, Select, Focus }

/// <summary>How screen_set_text writes: over the value, or at the caret.</summary>
public enum SetTextMode { Replace, Insert }

/// <summary>What screen_pointer does with the mouse.</summary>
public enum PointerKind { Click, DoubleClick, RightClick, Drag, Scroll, Draw }

/// <summary>Which outline screen_describe reads: the window, or the program's menu bar.</summary>
public enum DescribeScope { Window, Menu }

/// <summary>Where place_window puts a window on its screen.</summary>
public enum WindowPlace { Left, Right, Top, Bottom, Full, Center }
