using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;

namespace Zenvivia.UI.MenuBar;

public sealed class
MenuBarWindow : Window
{
   const double
   Shadow = 28;

   const double
   Gap = 8;

   /// <summary>
   /// In milliseconds, on the same scale as Clock.
   /// </summary>
   internal
   const
   long ReopenGuard = 250;

   bool
   wasActive;

   long?
   hiddenByLeavingAt;

   public
   MenuBarPanelModel
   Model { get; }

   /// <summary>
   /// A frameless card that hides when it loses focus or on Escape, and stays anchored to its
   /// corner while its size changes.
   /// </summary>
   public
   MenuBarWindow (MenuBarPanelModel model)
   {
      Model = model;
      Content = new MenuBarPanel { DataContext = model, Margin = new Thickness (Shadow) };
      SizeToContent = SizeToContent.WidthAndHeight;
      CanResize = false;
      ShowInTaskbar = false;
      Topmost = true;
      WindowDecorations = WindowDecorations.None;
      TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
      Background = Brushes.Transparent;
      model.Dismissed += Hide;
      Activated += OnActivated;
      Deactivated += OnDeactivated;
      KeyDown += OnKeyDown;
      SizeChanged += OnSizeChanged;
   }

   /// <summary>
   /// Settable so the guard can be driven by a clock other than Environment.TickCount64.
   /// </summary>
   internal Func<long>
   Clock
   {
      get;
      set;
   } = () => Environment
   .TickCount64;

   public
   void Apply
   (ThemeVariant
   theme)
   {
      RequestedThemeVariant
      = theme;
   }

   public
   void Toggle()
   {
      if (IsVisible)
      {
         Hide();

         return;
      }

      // A toggle within ReopenGuard of Leave is dropped. This keeps a panel that was just closed
      // by losing focus from reopening at once.
      if (hiddenByLeavingAt is {}
      at
      && (
      (Clock()
      - at)
      < ReopenGuard))
         return;

      Present();
   }

   internal
   void Leave()
   {
      if (!IsVisible)
         return;

      hiddenByLeavingAt
      = Clock();

      Hide();
   }

   public
   void Present()
   {
      // Cleared so that a deactivation before this show's first activation does not close it, and
      // an earlier Leave does not block later toggles.
      wasActive = false;
      hiddenByLeavingAt = null;

      Show();
      // Placed after Show, so Bounds hold the size of the shown window.
      Place();
      Activate();
   }

   void Place()
   {
      Avalonia.Platform.Screen?
      screen
      = Screens
      .ScreenFromWindow
      (this)
      ?? Screens
      .Primary;

      if (screen is null)
         return;

      var scale
      = screen
      .Scaling;

      // The window's size in physical pixels.
      var size
      = new
      PixelSize
      ((int)
      Math.Ceiling
      (Bounds.Width
      * scale),

      (int)
      Math.Ceiling
      (Bounds.Height
      *
      scale));

      // The shadow's margin reaches past the working area's edge, so the
      // card itself stays a gap away from it.
      Position
      = Place
      (screen
      .Bounds,

      screen
      .WorkingArea,

      size,

      (int)
      Math.Round
      (-(Shadow - Gap)
      *
      scale));
   }

   /// <summary>
   /// Where the card belongs: below a bar at the top of the screen, beside a
   /// bar on the left, and otherwise in the bottom right corner of the working
   /// area, never left of or above it.
   /// </summary>
   public static
   PixelPoint Place
   (
   PixelRect screen,
   PixelRect
   workingArea,
   PixelSize
   window,
   int gap)
   {
      // A working area that starts below the screen's top means a bar runs along the top.
      var top
      = workingArea.Y
      > screen.Y;

      // The left edge is used only when the working area is inset on the left, not at the top, and
      // reaches the screen's bottom.
      var horizontal
      = workingArea.X
      > screen.X
      && !top
      && workingArea
      .Bottom
      == screen.Bottom
      ?
      workingArea.X
      +
      gap
      :
      workingArea.Right
      -
      window.Width
      -
      gap;

      var vertical
      = top
      ?
      workingArea.Y
      +
      gap
      :
      workingArea.Bottom
      -
      window.Height
      -
      gap;

      // Example: working area 0,0,1920,1040, window 400x600 and gap -30 give 1550,470. Shadow 28
      // and Gap 8 at scale 1.5 give -(28 - 8) × 1.5 = -30. The clamp keeps the position from
      // falling left of or above the working area.
      return new
      PixelPoint
      (Math.Max
      (workingArea.X,
      horizontal),

      Math.Max
      (workingArea.Y,
      vertical));
   }

   void OnActivated
   (object?
   sender,

   EventArgs
   e)
   {
      wasActive = true;
   }

   /// <summary>
   /// Losing focus closes the panel once it has been active.
   /// </summary>
   void OnDeactivated
   (object?
   sender,

   EventArgs
   e)
   {
      // Ignores a deactivation before the first activation, and one after which the window is
      // active again.
      if (!wasActive
      || IsActive)
         return;

      Leave();
   }

   void OnKeyDown
   (object?
   sender,

   KeyEventArgs
   pressed)
   {
      if (pressed.Key
      != Key.Escape
      || pressed
      .Handled)
         return;

      pressed.Handled
      = true;

      // Hides without recording the time, so the next toggle reopens at once.
      Hide();
   }

   void OnSizeChanged
   (object?
   sender,

   SizeChangedEventArgs
   e)
   {
      // Re-anchor while it is showing.
      if (IsVisible)
         Place();
   }
}
