using System.Text.Json.Nodes;
using Xunit;
using Zenvivia.Core.Local;

namespace Zenvivia.Tests.Local;

/// <summary>The engine's rules: paths, ignore and secret files, modes and rules, approvals, diff, checkpoints, commands, releases.</summary>
public sealed class LocalRuleTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("local-rules-").FullName;

    private string Folder => Path.Combine(root, "work");

    public LocalRuleTests() => Directory.CreateDirectory(Folder);

    public void Dispose() => Directory.Delete(root, true);

    private static ActionErrorCode Refusal(Action action) => Assert.Throws<ActionException>(action).Code;

    [Fact]
    public void PathsStayInsideTheFolderAndLinksAreNotFollowedOut()
    {
        Directory.CreateDirectory(Path.Combine(Folder, "src"));
        Directory.CreateDirectory(Path.Combine(root, "outside"));
        File.CreateSymbolicLink(Path.Combine(Folder, "out"), Path.Combine(root, "outside"));
        File.CreateSymbolicLink(Path.Combine(Folder, "in"), Path.Combine(Folder, "src"));
        var workspace = new WorkspaceRoot(Folder);

        Assert.Equal(["src", "a.txt"], workspace.Resolve("/work/src/a.txt").Components);
        Assert.Equal(["src", "a.txt"], workspace.Resolve(Path.Combine(Folder, "src", "a.txt")).Components);
        Assert.Equal(["src", "b"], workspace.Resolve("in/b").Components);
        Assert.Equal(ActionErrorCode.PathInvalid, Refusal(() => workspace.Resolve("src/../a.txt")));
        Assert.Equal(ActionErrorCode.PathInvalid, Refusal(() => workspace.Resolve("/etc/passwd")));
        Assert.Equal(ActionErrorCode.PathInvalid, Refusal(() => workspace.Resolve("out/x")));
        // Traversal itself never follows a link, even one that stays inside.
        Assert.Equal(ActionErrorCode.PathInvalid, Refusal(() => workspace.OpenDirectory(["in"])));
        Assert.Equal(ActionErrorCode.NotFound, Refusal(() => workspace.OpenDirectory(["missing"])));
        // A FIFO is no regular file: it is never opened, so reading it cannot hang.
        System.Diagnostics.Process.Start("mkfifo", Path.Combine(Folder, "pipe"))!.WaitForExit();
        Assert.Equal(ActionErrorCode.NotFound, Refusal(() => FileActions.Load(workspace, workspace.Resolve("pipe"))));
        File.WriteAllText(Path.Combine(Folder, "plain.txt"), "x");
        Assert.Equal(1, FileActions.Load(workspace, workspace.Resolve("plain.txt")).Size);
    }

    [Fact]
    public void IgnoreFileHidesNamesAndSecretFilesAreRecognised()
    {
        var rules = new IgnoreRules("build/\n*.log\n!keep.log\n/top.txt");
        Assert.True(rules.IsHidden("build", true));
        Assert.False(rules.IsHidden("build", false));
        Assert.True(rules.IsHidden("build/out/app.dll", false));
        Assert.True(rules.IsHidden("logs/today.log", false));
        Assert.False(rules.IsHidden("keep.log", false));
        Assert.True(rules.IsHidden("top.txt", false));
        Assert.False(rules.IsHidden("sub/top.txt", false));

        File.WriteAllText(Path.Combine(Folder, ".zenviviaignore"), "private/\n");
        Assert.Equal(ActionErrorCode.PathInvalid, Refusal(() => new WorkspaceRoot(Folder).Resolve("private/a.txt")));

        Assert.True(SecretFiles.LooksSecret(".env.local"));
        Assert.True(SecretFiles.LooksSecret("keys/id_rsa"));
        Assert.True(SecretFiles.LooksSecret("certs/server.pem"));
        Assert.False(SecretFiles.LooksSecret("src/Program.cs"));
        Assert.True(SecretFiles.ContainsPrivateKey("x\n-----BEGIN RSA PRIVATE KEY-----\nMII"u8));
        Assert.False(SecretFiles.ContainsPrivateKey("-----BEGIN CERTIFICATE-----"u8));
    }

    [Fact]
    public void ModesClimbTheLadderAndDenyRulesBeatEveryMode()
    {
        PermissionSubject write = new PermissionSubject.Write("src/a.txt"), command = new PermissionSubject.Command("ls -la");
        string Verdict(PermissionSubject subject, FolderMode mode, params PermissionRule[] rules) =>
            PermissionEngine.Decide(subject, mode, rules) switch
            {
                PermissionVerdict.Allow => "allow",
                PermissionVerdict.Ask => "ask",
                _ => "deny",
            };
        Assert.Equal(["deny", "ask", "allow", "allow", "allow"], FolderModes.All.Select(mode => Verdict(write, mode)));
        Assert.Equal(["deny", "ask", "ask", "allow", "allow"], FolderModes.All.Select(mode => Verdict(command, mode)));
        Assert.Equal("allow", Verdict(new PermissionSubject.Read("a.txt", false), FolderMode.Plan));
        Assert.Equal("ask", Verdict(new PermissionSubject.Read(".env", true), FolderMode.AutoEdit));

        PermissionRule Rule(RuleEffect effect, RuleSubject subject) =>
            new() { Id = effect.ToString(), Effect = effect, Subject = subject, CreatedAt = DateTimeOffset.UtcNow };
        var denyLs = Rule(RuleEffect.Deny, new RuleSubject.Command(["rm"]));
        Assert.Equal("deny", Verdict(new PermissionSubject.Command("ls && rm -rf x"), FolderMode.Full, denyLs));
        Assert.Equal("ask", Verdict(write, FolderMode.Ask,
            Rule(RuleEffect.Allow, new RuleSubject.Write("/src/a.txt")), Rule(RuleEffect.Ask, new RuleSubject.Write("src/"))));
        Assert.Equal("allow", Verdict(command, FolderMode.Ask, Rule(RuleEffect.Allow, new RuleSubject.Command(["ls"]))));
        Assert.Equal("ask", Verdict(new PermissionSubject.Command("ls; curl x"), FolderMode.Ask,
            Rule(RuleEffect.Allow, new RuleSubject.Command(["ls"]))));
        Assert.Equal("deny", Verdict(new PermissionSubject.Write(".git/config"), FolderMode.Sandbox));
        Assert.Equal("deny", Verdict(new PermissionSubject.Write(".zenviviaignore"), FolderMode.AutoEdit));
        Assert.Equal("allow", Verdict(new PermissionSubject.Write(".git/config"), FolderMode.Full));
    }

    private static ApprovalRequest Request(string id, TimeSpan lifetime) => new()
    {
        Id = id, CallId = "call-" + id, WorkspaceId = "ws", Kind = new ApprovalKind.Read(false), Intent = "", Command = "",
        Folder = "", CreatedAt = DateTimeOffset.UtcNow, ExpiresAt = DateTimeOffset.UtcNow + lifetime, CanAllowAlways = true,
    };

    [Fact]
    public async Task EachApprovalEndsOnceByAnswerExpiryOrWithdrawal()
    {
        var broker = new ApprovalBroker();
        var answered = broker.RequestAsync(Request("a", TimeSpan.FromMinutes(1)));
        var expiring = broker.RequestAsync(Request("b", TimeSpan.FromMilliseconds(50)));
        var withdrawn = broker.RequestAsync(Request("c", TimeSpan.FromMinutes(1)));
        Assert.Equal(["a", "b", "c"], broker.Requests().Select(request => request.Id));

        Assert.True(broker.Answer("a", ApprovalAnswer.AllowOnce));
        Assert.False(broker.Answer("a", ApprovalAnswer.Deny));
        Assert.Equal(new ApprovalOutcome.Answered(ApprovalAnswer.AllowOnce), await answered);
        Assert.IsType<ApprovalOutcome.Expired>(await expiring);
        Assert.False(broker.Answer("b", ApprovalAnswer.AllowOnce));
        broker.WithdrawCall("call-c");
        Assert.IsType<ApprovalOutcome.Withdrawn>(await withdrawn);
        Assert.Empty(broker.Requests());
        Assert.IsType<ApprovalOutcome.Expired>(await broker.RequestAsync(Request("d", TimeSpan.Zero)));
    }

    [Fact]
    public void MyersDiffKeepsTheCommonLines()
    {
        var lines = TextDiff.Lines("a\nb\nc\nd\n", "a\nx\nc\nd\ne\n");
        Assert.Equal(
            [new(DiffLineKind.Context, "a"), new(DiffLineKind.Removed, "b"), new(DiffLineKind.Added, "x"),
             new(DiffLineKind.Context, "c"), new(DiffLineKind.Context, "d"), new(DiffLineKind.Added, "e")],
            lines);
        Assert.Equal("", TextDiff.Unified("a.txt", "same"u8.ToArray(), "same"u8.ToArray()));
    }

    [Fact]
    public void CheckpointsAreKeptForAWeekWithinTheirBudgetAndRolledBackInReverse()
    {
        var store = Path.Combine(root, "checkpoints");
        var now = DateTimeOffset.UtcNow;
        var checkpoints = new Checkpoints(store, capacity: 10);
        checkpoints.Record("ws", Folder, "old", "c1", "a.txt", new byte[4], now: now - TimeSpan.FromDays(8));
        checkpoints.Record("ws", Folder, "big1", "c2", "a.txt", new byte[6], now: now - TimeSpan.FromHours(2));
        checkpoints.Record("ws", Folder, "big2", "c3", "a.txt", new byte[6], now: now - TimeSpan.FromHours(1));
        checkpoints.CleanUp(now);
        Assert.Equal(["big2"], checkpoints.Turns("ws").Select(turn => turn.TurnId));

        // One turn wrote a.txt twice (first seen: absent) then b.txt: rollback undoes b.txt first, then a.txt.
        File.WriteAllText(Path.Combine(Folder, "b.txt"), "before");
        checkpoints.Record("ws", Folder, "t", "c4", "a.txt", null, now: now);
        checkpoints.Record("ws", Folder, "t", "c5", "a.txt", "ignored"u8.ToArray(), now: now);
        checkpoints.Record("ws", Folder, "t", "c6", "b.txt", "before"u8.ToArray(), now: now);
        File.WriteAllText(Path.Combine(Folder, "a.txt"), "new");
        File.WriteAllText(Path.Combine(Folder, "b.txt"), "after");
        var turn = checkpoints.Turn("ws", "t")!;
        var report = checkpoints.Rollback(turn.Id);
        Assert.Equal(["b.txt"], report.Restored);
        Assert.Equal(["a.txt"], report.Removed);
        Assert.Equal("before", File.ReadAllText(Path.Combine(Folder, "b.txt")));
        Assert.False(File.Exists(Path.Combine(Folder, "a.txt")));
        Assert.Null(checkpoints.Turn("ws", "t"));
    }

    private static CommandSpec Shell(string command, TimeSpan timeout, int limit = 1000) => new()
    {
        Executable = "/bin/sh", Arguments = ["-c", command], Environment = new Dictionary<string, string> { ["PATH"] = "/usr/bin:/bin" },
        WorkingDirectory = "/", Timeout = timeout, OutputLimit = limit,
    };

    [Fact]
    public async Task CommandsAreClippedAndStoppedAtTheirTimeout()
    {
        Assert.Equal(("abc" + OutputClip.Marker + "ghij", true), OutputClip.Clip("abcdefghij", 7));
        Assert.Equal(("short", false), OutputClip.Clip("short", 7));

        var clipped = await CommandRunner.Default.RunAsync(Shell("printf '%0300d' 0; echo err >&2", TimeSpan.FromSeconds(10), 100), _ => { });
        Assert.Equal((0, true, "err\n"), (clipped.ExitCode, clipped.Truncated, clipped.Stderr));
        Assert.StartsWith(new string('0', 50) + OutputClip.Marker, clipped.Stdout);

        var slow = await CommandRunner.Default.RunAsync(Shell("sleep 30 & sleep 30", TimeSpan.FromSeconds(1)), _ => { });
        Assert.Equal((CommandRunner.TimeoutExitCode, true), (slow.ExitCode, slow.TimedOut));
        Assert.True(slow.DurationMs < 10_000);
    }

    [Fact]
    public void OnlyAReleaseSignedForThisDeviceCallAndArgumentsIsAccepted()
    {
        var hub = new Zenvivia.StubServer.DeviceHub();
        var verifier = new AccessDecisionVerifier(new ServerKey(Zenvivia.StubServer.DeviceHub.Kid, hub.PublicKey), "device-1");
        ActionCall Call(string decision, string args = "{\"path\":\"a\"}") =>
            new() { Id = "call-1", Action = "read_file", WorkspaceId = "ws", Args = args, Decision = decision };
        var signed = hub.Decision("device-1", "call-1", "read_file", "ws", "{\"path\":\"a\"}");

        Assert.Null(verifier.Verify(Call(signed)));
        Assert.Equal(AccessDecisionFailure.Arguments, verifier.Verify(Call(signed, "{\"path\":\"b\"}")));
        Assert.Equal(AccessDecisionFailure.Audience, verifier.Verify(Call(hub.Decision("device-2", "call-1", "read_file", "ws", "{\"path\":\"a\"}"))));
        Assert.Equal(AccessDecisionFailure.Expired, verifier.Verify(Call(signed), DateTimeOffset.UtcNow.AddHours(1)));
        Assert.Equal(AccessDecisionFailure.Signature, verifier.Verify(Call(signed[..^4] + (signed[^4..] == "AAAA" ? "BBBB" : "AAAA"))));
        Assert.Equal(AccessDecisionFailure.Missing, verifier.Verify(Call("")));
        Assert.Equal(AccessDecisionFailure.UnknownKey,
            new AccessDecisionVerifier(new ServerKey("other", hub.PublicKey), "device-1").Verify(Call(signed)));
    }
}
