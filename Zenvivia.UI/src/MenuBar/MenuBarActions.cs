/*
 * Bundles the menu bar's outward callbacks, each set once at initialization; every one defaults to
 * an empty static lambda, so an unset action does nothing.
 */
using System.Diagnostics.CodeAnalysis;
using Zenvivia.UI.Activity;

namespace Zenvivia.UI.MenuBar;

public sealed class
MenuBarActions
{
   public Action<PermissionRequest, PermissionDecision> Decide
   {
      get;
      init;
   } = static (_, _) => { };

   public Action StopAll
   {
      get;
      init;
   } = static () => { };

   public Action OpenWindow
   {
      get;
      init;
   } = static () => { };

   public Action QuickInput
   {
      get;
      init;
   } = static () => { };

   public Action Quit
   {
      get;
      init;
   } = static () => { };
}
