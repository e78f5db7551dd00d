namespace Zenvivia.Core.Screen;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;

/// <summary>
/// The one door between the model's intention and the screen.
/// </summary>
public sealed partial class ScreenExecutor {
    internal sealed record Target(SystemWindow Window, AppIdentity App, bool IsOwnProcess,
        IReadOnlyList<SystemWindow> Windows);
    internal sealed record Page(string Url, string Title);
    internal sealed record WindowCandidate(WindowGeometry.Candidate Candidate, string? Url);

    private sealed class WindowSession {
        public readonly HashSet<ElementToken> Attempted = new();
        /// <summary>Only the elements the assistant was actually shown, with the words it was shown.</summary>
        public readonly Dictionary<ElementToken, string> Shown = new();
        /// <summary>When each seat was last announced, in the order of those announcements.</summary>
        public readonly List<ElementToken> ShownOrder = new();
        /// <summary>The text the recognition read.</summary>
        public IReadOnlyList<TextLine> Recognized = System.Array.Empty<TextLine>();
        public WindowHistory History => new() {
            LastLookAt = LastLookAt,
            ActedSinceLook = ActedSinceLook,
            InterventionsAtLook = InterventionsAtLook,
            Attempted = Attempted
        };

        public DateTimeOffset? LastLookAt;
        public bool ActedSinceLook;
        public int InterventionsAtLook;
    }

    private sealed class Trace {
        public string Summary = "";
        public string? Place;
        public string? ApplicationId;
        public ScreenApprovalSource? ApprovedBy;
    }

    /// <summary>The refusal once the person has stopped the assistant's work with the screen.</summary>
    internal static readonly ScreenError StoppedError = new(ScreenErrorCode.Cancelled,
        "Человек остановил работу ассистента с экраном. Не продолжайте, пока он сам об этом не попросит.", null);
    /// <summary>The refusal for a program running elevated: Windows refuses this process to read or act inside such a program, and pretending it would not would hide a limit as a moving door.</summary>
    internal static readonly ScreenError ElevatedError = new(ScreenErrorCode.Denied,
        "Эта программа запущена от имени администратора: Windows не даёт Нейроключу ни читать её окна, ни действовать в них. Сделать это может только человек сам — или пусть запустит программу без прав администратора.", null);

    private static readonly char[] LineBreaks = { '\n', '\r', '\v', '\f', '\u0085', '\u2028', '\u2029' };
    /// <summary>Only what a person works in: the system's own surfaces and any window off to one side are not part of a choice that is offered or taken.</summary>
    internal static readonly IReadOnlySet<int> WorkLayers = new HashSet<int> { 0, 3, 8 };

    /// <summary>Everything that makes two looks into one answer the agent can act on together.</summary>
    internal static string Subject(ActionFacts facts) => facts switch {
        ActionFacts.Command command => $"command:{command.Value.Name}",
        ActionFacts.Press press => $"press:{ElementActions.WireName(press.Action)}:{Fingerprinted(press.Element)}",
        ActionFacts.SetText set => $"set:{(set.Mode == SetTextMode.Replace ? "replace" : "insert")}:{Fingerprinted(set.Element)}",
        ActionFacts.Pointer pointer => $"pointer:{PointerKinds.WireName(pointer.Kind)}:" +
                                        string.Join(";", pointer.Points.Select(point => $"{(point.IsInsideWindow ? "true" : "false")}|{point.CoveredBy}|" +
                                            (point.Chain.Count > 0 ? Fingerprinted(point.Chain[0]) : ""))),
        ActionFacts.Keyboard keyboard => $"keys:{(keyboard.Focus is null ? "" : Fingerprinted(keyboard.Focus))}",
        _ => "look"
    };

    /// <summary>The seat together with what its element currently reads as: what the assistant was shown is shown only while this still holds.</summary>
    internal static string Fingerprinted(ElementFacts element) =>
        $"{element.Token.Raw}:{element.Fingerprint}";
}
