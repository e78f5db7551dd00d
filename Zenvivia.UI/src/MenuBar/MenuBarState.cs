/*
 * Models the menu bar as immutable data: MenuBarLink pairs a connection kind with an optional
 * reason, and MenuBarState combines a link, signed out by default, with running actions and
 * pending permission requests. Computed properties derive everything the panel shows from those
 * three inputs: status tone, link title, idle text, whether that text appears, and the icon
 * tooltip.
 */
using Zenvivia.Core.Chat;
using Zenvivia.UI.Activity;
using Zenvivia.UI.Chat;
using Zenvivia.UI.Local;

namespace Zenvivia.UI.MenuBar;

/// <summary>
/// These factories leave Reason null for SignedOut, Connecting and Online; LinkTitle shows it for
/// the other kinds.
/// </summary>
public readonly record struct
MenuBarLink(
   MenuBarLinkKind
   Kind,
   string
   ?Reason = null)
{
   public static
   MenuBarLink
   SignedOut
   => new(
   MenuBarLinkKind
   .SignedOut);

   public static
   MenuBarLink
   Connecting
   => new(
   MenuBarLinkKind
   .Connecting);

   public static
   MenuBarLink
   Online
   => new(
   MenuBarLinkKind
   .Online);

   public static
   MenuBarLink
   Offline
   (string reason)
   => new(
   MenuBarLinkKind
   .Offline,
   reason);

   public static
   MenuBarLink
   Attention
   (string reason)
   => new(
   MenuBarLinkKind
   .Attention,
   reason);
}

/// <summary>
/// Pure state for the menu bar panel.
/// </summary>
public sealed record
MenuBarState
{
   /// <summary>
   /// Both lists start empty, so a new state has nothing running and nothing waiting.
   /// </summary>
   readonly
   ValueList<ActionSummary>
   running = ValueList.Create
   <ActionSummary>();

   readonly
   ValueList<
   PermissionRequest>
   requests
   = ValueList
   .Create
   <PermissionRequest>();

   public
   MenuBarLink Link
   {
      get;
      init;
   }
   = MenuBarLink
   .SignedOut;

   public
   IReadOnlyList<
   ActionSummary>
   Running
   {
      get => running;
      // Init wraps the incoming list with ValueList.From.
      init => running
      = ValueList.From
      (value);
   }

   public
   IReadOnlyList<
   PermissionRequest>
   Requests
   {
      get => requests;
      init => requests
      = ValueList.From
      (value);
   }

   /// <summary>
   /// True when an action is running or a permission request waits for an answer.
   /// </summary>
   public
   bool
   IsBusy
   => Running.Count > 0
   || Requests.Count > 0;

   public
   bool
   IsRunning
   => Running.Count > 0;

   public
   bool
   HasRequests
   => Requests.Count > 0;

   /// <summary>
   /// Online maps to Ready while actions run and to Idle otherwise. Connecting is Busy and
   /// Attention is Attention, while SignedOut, Offline and any unlisted kind fall to Offline.
   /// </summary>
   public
   StatusTone
   Tone
   => Link.Kind switch
   {
      MenuBarLinkKind
      .Online
      =>
      IsRunning
      ? StatusTone.Ready
      : StatusTone.Idle,

      MenuBarLinkKind
      .Connecting
      => StatusTone.Busy,

      MenuBarLinkKind
      .Attention
      =>
      StatusTone
      .Attention,

      _
      => StatusTone.Offline,
   };

   /// <summary>
   /// For Offline and Attention the title is the link's Reason, or empty when there is none.
   /// </summary>
   public
   string
   LinkTitle
   => Link.Kind switch
   {
      MenuBarLinkKind
      .SignedOut
      => "Вход не выполнен",

      MenuBarLinkKind
      .Connecting
      => "Подключается…",

      MenuBarLinkKind
      .Online
      =>
      IsRunning
      ? "Агент работает на этом компьютере"
      : "Этот компьютер на связи",

      _
      => Link.Reason ?? "",
   };

   /// <summary>
   /// The default branch covers Attention and any kind not listed.
   /// </summary>
   public
   string
   IdleText
   => Link.Kind switch
   {
      MenuBarLinkKind
      .Online
      =>
      "Агент ничего не делает "
      +
      "на этом компьютере.",

      MenuBarLinkKind
      .SignedOut
      =>
      "Войдите в Нейроключ, "
      +
      "чтобы работать с чатами и папками.",

      MenuBarLinkKind
      .Connecting
      => "Связываемся с сервером.",

      MenuBarLinkKind
      .Offline
      =>
      "Чаты откроются, когда появится связь. "
      +
      "Действия на этом компьютере пока недоступны.",

      _
      =>
      "Откройте Нейроключ, "
      +
      "чтобы исправить.",
   };

   /// <summary>
   /// Idle text shows only when nothing runs and no request waits, the exact inverse of IsBusy.
   /// </summary>
   public
   bool
   ShowsIdleText
   => !IsRunning
   && !HasRequests;

   /// <summary>
   /// The tooltip follows IsBusy, so a pending permission request alone also switches it.
   /// </summary>
   public
   string
   IconTitle
   => IsBusy
   ? "Нейроключ: агент работает"
   : "Нейроключ";
}
