/*
 * Exposes menu bar state to the panel view and passes user commands on to MenuBarActions. Setting
 * State raises change notices for the derived Prompts and Running lists. Prompts wraps each
 * pending request with a callback that sends the chosen decision to Decide. The window,
 * quick-input and quit commands first raise Dismissed so the host can hide the panel, then run
 * their action, while StopAll runs without dismissing.
 */
using System.Diagnostics.CodeAnalysis;
using Zenvivia.UI.Activity;
using Zenvivia.UI.Chat;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.MenuBar;

public sealed class
MenuBarPanelModel : Observable
{
   public const string
   StopAllTip = "Остановить всё, что агент делает на этом компьютере";

   private readonly
   MenuBarActions actions;

   private
   MenuBarState state;

   private
   string? quickInputShortcut;

   public
   MenuBarPanelModel(MenuBarActions
   ?actions = null)
   {
      this.actions = actions ?? new
      MenuBarActions();
      state = new
      MenuBarState();
   }

   public
   MenuBarState State
   {
      get => state;
      set
      {
         // When Set reports no change, the dependent notices are skipped.
         if (!Set(ref state, value, nameof(
         State))) return;

         Raise
         (nameof(Prompts));

         Raise
         (nameof(Running));
      }
   }

   public
   IReadOnlyList<
   PermissionPrompt>
   Prompts
   {
      get
      {
         // Fresh prompts are built on every read, so each one wraps a request from the current
         // state.
         return
         [..
         state.Requests.Select
         (request => new
         PermissionPrompt
         (request,
         decision => actions
         .Decide
         (request, decision)))];
      }
   }

   public
   IReadOnlyList<
   ActionSummary>
   Running
   => state.Running;

   public
   string?
   QuickInputShortcut
   {
      get => quickInputShortcut;
      set
      {
         if (Set
         (ref quickInputShortcut,
         value,
         nameof(
         QuickInputShortcut)))
            Raise
            (nameof(
            HasQuickInputShortcut));
      }
   }

   public
   bool
   HasQuickInputShortcut
   => !string.IsNullOrEmpty
   (quickInputShortcut);

   public
   event
   Action?
   Dismissed;

   public
   void StopAll
   ()
   => actions
   .StopAll();

   public
   void OpenWindow
   ()
   => Leave
   (actions
   .OpenWindow);

   public
   void QuickInput
   ()
   => Leave
   (actions
   .QuickInput);

   public
   void Quit
   ()
   => Leave
   (actions
   .Quit);

   void Leave
   (Action
   action)
   {
      // Listeners hear Dismissed before the action itself runs.
      Dismissed
      ?.Invoke();

      action();
   }
}
