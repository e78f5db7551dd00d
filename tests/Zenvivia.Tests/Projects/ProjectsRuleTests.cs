using Xunit;
using Zenvivia.Core.Projects;

namespace Zenvivia.Tests.Projects;

/// <summary>Rules of the Projects section that can go wrong: diff reading, drafts and their conflicts, the
/// machine form, merged chat history.</summary>
public sealed class ProjectsRuleTests
{
    /// <summary>
    /// The first file is marked only by a new file mode header and is not in the file lists passed
    /// below, and the blank line inside the second hunk is read as a context line.
    /// </summary>
    private const string Diff = """
        diff --git a/src/api.ts b/src/api.ts
        new file mode 100644
        --- /dev/null
        +++ b/src/api.ts
        @@ -0,0 +1,2 @@
        +export const a = 1;
        +export const b = 2;
        diff --git a/src/page.tsx b/src/page.tsx
        index 81c3d02..b7e55aa 100644
        --- a/src/page.tsx
        +++ b/src/page.tsx
        @@ -8,4 +8,5 @@ export default function Page() {
           const [date, setDate] = useState('');
        -  const [sent] = useState(false);
        +  const [sent, setSent] = useState(false);
        +  const x = 1;

           return sent;

        """;

    [Fact]
    public void UnifiedDiffIsReadIntoFileSectionsWithLineNumbers()
    {
        // logo.png is in the file list but has no text in the diff, so it still gets a section,
        // placed after the sections read from the diff.
        var sections = DiffParser.Sections(Diff, [new DiffFile("src/page.tsx", "modified"), new DiffFile("logo.png", "modified")]);
        Assert.Equal(["src/api.ts", "src/page.tsx", "logo.png"], sections.Select(section => section.Path));
        // src/api.ts is added because of its new file mode header; the other two take the status
        // given in the file list.
        Assert.Equal(["added", "modified", "modified"], sections.Select(section => section.Status));
        Assert.Empty(sections[2].Rows);

        var rows = sections[1].ContentRows;
        Assert.Equal(DiffRowKind.Hunk, rows[0].Kind);
        // ContentRows begins with the hunk row, then the context line at old 8 and new 8 from the
        // hunk header.
        Assert.Equal((8, 8), (rows[1].OldLine!.Value, rows[1].NewLine!.Value));
        // The removed line advances only the old counter, to 9; the next added line takes new 9,
        // and the second added line takes new 10.
        Assert.Equal((9, null), (rows[2].OldLine, rows[2].NewLine));
        Assert.Equal((null, 10), (rows[4].OldLine, rows[4].NewLine));
        // The blank context line advances both counters, giving old 10 and new 11.
        Assert.Equal((10, 11), (rows[5].OldLine!.Value, rows[5].NewLine!.Value));
        // The second file has one removed line and two added lines, so Added minus 1 equals
        // Removed.
        Assert.Equal((1, 1), (sections[1].Removed, sections[1].Added - 1));
    }

    [Fact]
    public void SplitViewPairsRemovedWithAddedLines()
    {
        var rows = DiffParser.Sections(Diff, [])[1].ContentRows;
        // The hunk row is shared across both sides, a context row appears on both sides, a removed
        // row pairs with the next added row, and an added row left over has no left side.
        var pairs = DiffParser.Split(rows);
        Assert.Same(rows[0], pairs[0].Shared);
        Assert.Same(rows[1], pairs[1].Left);
        Assert.Same(rows[1], pairs[1].Right);
        Assert.Equal((rows[2], rows[3]), (pairs[2].Left, pairs[2].Right));
        Assert.Equal((null, rows[4]), (pairs[3].Left, pairs[3].Right));
        Assert.Equal(pairs.Count, pairs.Select(pair => pair.Id).Distinct().Count());
    }

    [Fact]
    public void WhitespaceFilterHidesOnlyWhitespaceChanges()
    {
        const string diff = """
            diff --git a/a.txt b/a.txt
            --- a/a.txt
            +++ b/a.txt
            @@ -1,2 +1,2 @@
            -if (x)  {
            +if (x) {
             same
            @@ -10,1 +10,1 @@
            -old
            +new

            """;
        var rows = DiffParser.Sections(diff, [])[0].ContentRows;
        var filtered = DiffParser.IgnoringWhitespace(rows);
        // The first hunk only changes spacing, so the whole hunk is dropped, its header included,
        // and only the second hunk remains.
        Assert.Equal(["@@ -10,1 +10,1 @@", "-old", "+new"], filtered.Select(row => row.Text));

        // The first four rows are the whole first hunk: its header, the removed and added lines,
        // and its context line.
        var onlySpaces = DiffParser.IgnoringWhitespace(rows.Take(4).ToList());
        Assert.Empty(onlySpaces);
    }

    [Fact]
    public void MachineFormIsValidatedForItsMode()
    {
        var ssh = new RunnerDraft { Name = "VM", Host = "vm.example", Password = "p" };
        Assert.True(ssh.IsValid);
        // 70000 is above 65535, the highest TCP port, and the form rejects it.
        Assert.False((ssh with { Port = "70000" }).IsValid);
        Assert.False((ssh with { Host = "vm example" }).IsValid);
        // Key auth is invalid until a private key is given.
        Assert.False((ssh with { Auth = RunnerDraftAuth.Key }).IsValid);
        // With key auth the SSH form sends an empty password even though the draft still holds
        // one.
        Assert.Equal("", (ssh with { Auth = RunnerDraftAuth.Key, PrivateKey = " KEY " }).SshForm.Password);

        var address = new RunnerDraft { Mode = RunnerDraftMode.Address, Name = "VM", BaseUrl = "https://vm.example:8090", Token = "t" };
        Assert.True(address.IsValid);
        Assert.False((address with { Certificate = "garbage" }).IsValid);
        // The host is taken from the URL without its scheme and port.
        Assert.Equal("vm.example", RunnerRules.HostFromUrl(address.BaseUrl));
    }

    [Fact]
    public void WorkspaceSettingsSendOnlyChangesAndSeeServerConflicts()
    {
        var stored = new Workspace("w", "Сайт") { Toolsets = ["github", "postgres"] };
        var draft = WorkspaceSettingsDraft.From(stored) with { Name = " Сайт ", Toolsets = ["postgres", "github"], RepoBranch = "main" };
        // The name is the same once trimmed and the toolsets are the same set in a different
        // order, so neither is sent; only the changed branch is.
        var patch = draft.Patch(stored);
        Assert.Equal((null, null, "main"), (patch.Name, patch.Toolsets, patch.RepoBranch));

        // It is a conflict when the server changed a field the patch also sets, here the branch.
        Assert.True(WorkspaceSettingsDraft.ServerChanged(stored with { RepoBranch = "dev" }, stored, patch));
        // A server change to a field the patch leaves out, here the name, is not a conflict.
        Assert.False(WorkspaceSettingsDraft.ServerChanged(stored with { Name = "Другое" }, stored, patch));
    }

    [Fact]
    public void ProjectAndWorkspaceHistoryMergeWithPinnedFirst()
    {
        var old = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);
        var chats = Conversation.Merge(
            [new ProjectChat("a", "A") { UpdatedAt = old }, new ProjectChat("b", "B") { UpdatedAt = old.AddDays(1) }],
            [("w", [new ProjectChat("a", "A") { UpdatedAt = old }, new ProjectChat("c", "C") { UpdatedAt = old, IsPinned = true }])]);
        // The pinned chat c comes first, then b by its later time, then a; a appears in both lists
        // but is kept only once.
        Assert.Equal(["c", "b", "a"], chats.Select(chat => chat.Id));
        // The copy of a that is kept carries the workspace id w, while b comes only from the
        // project list and has none.
        Assert.Equal(["w", null, "w"], chats.Select(chat => chat.WorkspaceId));
    }

    [Fact]
    public void UnknownAccessLevelReadsAsOwnerAndOnlyReadersCannotEdit()
    {
        // The JSON has no access level, so it is read as Owner.
        var summary = ProjectSummary.FromJson(System.Text.Json.Nodes.JsonNode.Parse("""{"id":"p","name":"P"}"""))!;
        Assert.Equal(ProjectAccessLevel.Owner, summary.AccessLevel);
        Assert.Null(ProjectAccess.SharingLabel(summary.AccessLevel, null));
        Assert.False(ProjectAccessLevel.Reader.CanEdit());
        Assert.False(ProjectAccessLevel.Editor.CanDelete());
    }
}
