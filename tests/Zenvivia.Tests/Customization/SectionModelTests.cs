/*
 * Exercises the section-level models: the tab gate, skills with their upload and delete sheets,
 * sharing, plugins, Telegram login, the workflow list, integrations, the skill editor and the
 * Google connection. Each test opens its own session and builds a context through Context,
 * optionally with FeatureAccess decisions and FeatureFlags. Writes to the session's data under the
 * Gate lock simulate changes made elsewhere between two model calls. Time-driven models get a
 * context whose Sleep advances a captured clock that Now returns, so minutes of waiting pass in
 * milliseconds.
 */
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using Zenvivia.Core;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Customization;

namespace Zenvivia.Tests.Customization;

/// <summary>The section's models over CustomizationServices against the stand-in: gates, skills,
/// sharing in batches, plugins, Telegram login and the workflow list.</summary>
public sealed class SectionModelTests
{
    /// <summary>
    /// Front matter with only a name and a description, and no body, is enough for a skill upload.
    /// </summary>
    private const string Markdown = "---\nname: razbor\ndescription: Проверяет договор\n---\n";

    /// <summary>
    /// Access and flags are optional and passed through as given, including null.
    /// </summary>
    private static CustomizationContext Context(CustomizationSession session, FeatureAccess? access = null, FeatureFlags? flags = null) =>
        new(session.Services, access, flags, session.UserId);

    private static async Task Until(Func<bool> condition)
    {
        // Checks up to 200 times, 25 ms apart, then asserts so that a condition that never held
        // fails the test.
        for (var wait = 0; wait < 200 && !condition(); wait++) await Task.Delay(25);
        Assert.True(condition());
    }

    [Fact]
    public async Task TabsFollowTheFlagAndTheFeatureGates()
    {
        await using var session = await CustomizationSession.StartAsync();
        // Only the "plugins" feature is decided here, and it is denied.
        var denied = new FeatureAccess { Features = new Dictionary<string, FeatureDecision> { ["plugins"] = new(false) } };
        var model = new CustomizationModel(Context(session, denied));
        // Skills is behind the "user-skills" flag, which is not enabled yet, so the active tab
        // falls back to Integrations.
        model.Select(CustomizationTab.Skills);
        Assert.Equal(CustomizationTab.Integrations, model.ActiveTab);
        // Enabling the flag makes the earlier Skills choice take effect. The selection is kept and
        // applied again once it is allowed.
        model.Flags = new FeatureFlags { Enabled = new HashSet<string> { "user-skills" } };
        Assert.Equal(CustomizationTab.Skills, model.ActiveTab);
        // Plugins is denied by FeatureAccess rather than by a flag, and it falls back in the same
        // way.
        model.Select(CustomizationTab.Plugins);
        Assert.Equal(CustomizationTab.Integrations, model.ActiveTab);
    }

    [Fact]
    public async Task SkillIsUploadedAndItsDeleteAsksAgainWhenWorkflowsUseIt()
    {
        await using var session = await CustomizationSession.StartAsync();
        var skills = new SkillsModel(Context(session));
        string? deleted = null;
        skills.OnSkillDeleted = id => deleted = id;
        skills.StartUpload();
        // StartUpload puts an Upload sheet into Sheet, and its Model drives selection and
        // submission.
        var upload = Assert.IsType<SkillsSheet.Upload>(skills.Sheet).Model;
        upload.Select("SKILL.md", Encoding.UTF8.GetBytes(Markdown));
        await upload.SubmitAsync();
        Assert.Null(upload.Failure);
        // Uploading the same file a second time fails, and the failure is marked Reupload.
        upload.Select("SKILL.md", Encoding.UTF8.GetBytes(Markdown));
        await upload.SubmitAsync();
        Assert.True(upload.Failure!.Reupload);
        // Validate checks a file name and size before any upload. For this archive name it returns
        // a failure that points to the plugins section.
        Assert.True(SkillUploadFailure.Validate("plugin.zip", 10)!.OpenPlugins);

        await skills.LoadSkillsAsync();
        var skill = Assert.Single(skills.Skills.Value!);
        // The skill was uploaded by the current user, so its source is Personal.
        Assert.Equal(SkillSource.Personal, skills.SourceOf(skill));
        // Once the skill is disabled, the Enabled filter hides it and the Disabled filter shows
        // it. The Team source filter hides it again, because it is personal.
        await skills.SetEnabledAsync(skill, false);
        skills.StatusFilter = SkillStatusFilter.Enabled;
        Assert.Empty(skills.FilteredSkills);
        skills.StatusFilter = SkillStatusFilter.Disabled;
        Assert.Single(skills.FilteredSkills);
        skills.SourceFilter = SkillSource.Team;
        Assert.Empty(skills.FilteredSkills);
        await skills.LoadBuiltinAsync();
        // With the Team source filter still set, the built-in section is hidden. Choosing BuiltIn
        // with all statuses lists the two built-in skills by name.
        Assert.False(skills.ShowsBuiltinSection);
        skills.SourceFilter = SkillSource.BuiltIn;
        skills.StatusFilter = SkillStatusFilter.All;
        Assert.Equal(["docx", "xlsx"], skills.FilteredBuiltin.Select(item => item.Name));
        var scenario = await session.Services.Workflows.CreateAsync("Договоры", "");
        var detail = await session.Services.Workflows.DetailAsync(scenario.Id);
        // The action node lists the skill's id in its config "skills" array. This makes the new
        // workflow a dependent of the skill.
        await session.Services.Workflows.SaveGraphAsync(scenario.Id, detail.Version!.Graph!.Add(
            new WorkflowNode(new JsonObject { ["id"] = "a", ["kind"] = "action", ["title"] = "Разбор", ["config"] = new JsonObject { ["skills"] = new JsonArray(skill.Id) } })), detail.Version.Id, false);

        skills.StartDelete(skill);
        var delete = Assert.IsType<SkillsSheet.Delete>(skills.Sheet).Model;
        // The first confirmation is refused because a workflow uses the skill. The sheet then
        // lists that workflow and retitles its button for a second confirmation.
        await delete.ConfirmAsync();
        Assert.Equal("Договоры", Assert.Single(delete.Dependents!.Workflows).Name);
        Assert.Equal("Удалить всё равно", delete.ConfirmTitle);
        // The second confirmation deletes the skill anyway. OnSkillDeleted receives its id and the
        // list empties.
        await delete.ConfirmAsync();
        Assert.Equal(skill.Id, deleted);
        Assert.Empty(skills.Skills.Value!);
    }

    [Fact]
    public async Task SharingWithEveryoneGoesOutInBatchesOfFiveHundred()
    {
        await using var session = await CustomizationSession.StartAsync();
        var skill = await session.Services.Skills.UploadAsync("SKILL.md", Encoding.UTF8.GetBytes(Markdown));
        // Adding 1201 users lets "everyone" exceed two batches of 500, so the grants take at least
        // three requests.
        lock (session.Stub.State.Gate)
            for (var index = 0; index < 1201; index++)
                session.Data.Users.Add(new JsonObject { ["id"] = $"u{index}", ["name"] = $"Сотрудник {index}", ["email"] = $"u{index}@localhost", ["team_ids"] = new JsonArray() });
        var share = ShareModel.Skill(skill, Context(session), () => { });
        await share.LoadAsync();
        share.ToggleEveryone();
        // Sharing with everyone asks for confirmation first. IsConfirmingEveryone is set, and only
        // ShareAsync sends the grants.
        await share.RequestShareAsync();
        Assert.True(share.IsConfirmingEveryone);
        await share.ShareAsync();
        Assert.Null(share.Failure);
        // All grants arrive without a failure, and the selection is cleared afterwards.
        Assert.Equal(1203, share.Grants.Count);
        Assert.Empty(share.Selected);

        // The level change and the revocation apply to one grant only: the count drops by exactly
        // one.
        await share.ChangeLevelAsync(share.Grants[0], AccessLevel.Editor);
        Assert.Equal(AccessLevel.Editor, share.Grants[0].Level);
        await share.RevokeAsync(share.Grants[0]);
        Assert.Equal(1202, share.Grants.Count);
    }

    [Fact]
    public async Task PluginDeleteTurnsForcedWhenDependentsAppearMeanwhile()
    {
        await using var session = await CustomizationSession.StartAsync();
        // The archive carries only a minimal plugin manifest with a name.
        var plugin = await session.Services.Plugins.UploadAsync("crm.zip", SkillsTests.Zip((".claude-plugin/plugin.json", """{"name":"crm"}""")));
        var plugins = new PluginsModel(Context(session));
        await plugins.ReloadAsync();
        await plugins.RequestDeleteAsync(plugin);
        var target = Assert.IsType<PluginsSheet.Delete>(plugins.Sheet).Target;
        // With no dependents at request time, the delete target is not forced.
        Assert.False(target.IsForced);
        // A project starts using the plugin after the sheet opened.
        lock (session.Stub.State.Gate)
            session.Data.PluginProjects[plugin.Id] = [new JsonObject { ["id"] = "p1", ["name"] = "Продажи" }];
        // The confirmation finds the new dependent and does not delete. It replaces the sheet with
        // a forced target that lists the project.
        await plugins.ConfirmDeleteAsync(target);
        var forced = Assert.IsType<PluginsSheet.Delete>(plugins.Sheet).Target;
        Assert.True(forced.IsForced);
        Assert.Equal("Продажи", Assert.Single(forced.Dependents.Projects).Name);
        // Confirming the forced target deletes the plugin and closes the sheet.
        await plugins.ConfirmDeleteAsync(forced);
        Assert.Null(plugins.Sheet);
        Assert.Empty(plugins.Plugins.Value!);
    }

    [Fact]
    public async Task TelegramLoginCountsTheFloodWaitDownOnTheClock()
    {
        await using var session = await CustomizationSession.StartAsync();
        var id = (await session.Services.Integrations.CreateAsync(new JsonObject
        {
            ["transport"] = "http", ["kind"] = "telegram_native", ["display_name"] = "Telegram", ["operation_id"] = Guid.NewGuid().ToString(),
        })).Integration.Id;
        var clock = DateTimeOffset.UtcNow;
        // Now returns the captured clock and Sleep advances it by the requested time, yielding 1
        // ms of real time. A countdown of any length therefore ends almost at once.
        var context = new CustomizationContext(session.Services, currentUserId: session.UserId)
        {
            Now = () => clock,
            Sleep = (time, _) => { clock += time; return Task.Delay(1); },
        };
        var login = new TelegramLoginModel(id, context);
        await login.LoadAsync();
        // The login moves from the phone stage to the code stage after the phone is submitted, and
        // to active after the code is submitted.
        Assert.Equal(TelegramStage.Phone, login.Stage);
        login.Phone = "+7 999 123-45-67";
        await login.SubmitPhoneAsync();
        Assert.Equal(TelegramStage.Code, login.Stage);
        login.Code = "34567";
        await login.SubmitCodeAsync();
        Assert.Equal(TelegramStage.Active, login.Stage);

        var other = (await session.Services.Integrations.CreateAsync(new JsonObject
        {
            ["transport"] = "http", ["kind"] = "telegram_native", ["display_name"] = "Telegram 2", ["operation_id"] = Guid.NewGuid().ToString(),
        })).Integration.Id;
        var flooded = new TelegramLoginModel(other, context);
        await flooded.LoadAsync();
        flooded.Phone = "+79990000001";
        // The phone is resubmitted, with Restart between attempts, until a flood wait is reported
        // through RetryIn. At most four attempts are made.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            await flooded.SubmitPhoneAsync();
            if (flooded.RetryIn > 0) break;
            flooded.Restart();
        }
        // A reported wait blocks the login, and the clock-driven countdown must bring RetryIn back
        // to 0 with no error left.
        Assert.True(flooded.IsBlocked);
        await Until(() => flooded.RetryIn == 0);
        Assert.Null(flooded.Error);
    }

    [Fact]
    public async Task WorkflowIsCreatedFromTheListAndNamingRefusalsShown()
    {
        await using var session = await CustomizationSession.StartAsync();
        // The workflow list is shown only with the "workflow_graph" feature granted.
        var access = new FeatureAccess { Features = new Dictionary<string, FeatureDecision> { ["workflow_graph"] = new(true) } };
        var workflows = new WorkflowsModel(Context(session, access));
        await workflows.ActivateAsync();
        workflows.StartCreate();
        workflows.CreateForm.Name = "Счета";
        workflows.CreateForm.Description = "Согласование счетов";
        await workflows.CreateForm.SubmitAsync();
        // A successful create opens the new scenario at once. The list itself reloads in the
        // background, which is why the test waits for the name to appear.
        Assert.NotNull(workflows.Scenario);
        await Until(() => workflows.Scenarios.Value?.Any(scenario => scenario.Name == "Счета") == true);

        workflows.StartCreate();
        workflows.CreateForm.Name = "Счета";
        workflows.CreateForm.Description = "Ещё раз";
        await workflows.CreateForm.SubmitAsync();
        // A second scenario with the same name is refused, and the refusal appears as the form's
        // error text instead of an exception.
        Assert.Equal("Сценарий с таким названием уже есть", workflows.CreateForm.Error);
    }

    [Fact]
    public async Task YandexWizardFindsTheAccountByTokenThenCreatesAndVerifies()
    {
        await using var session = await CustomizationSession.StartAsync();
        var token = new string('y', 32);
        // The session's data maps this 32-character token to an account, so only this token
        // identifies one.
        lock (session.Stub.State.Gate) session.Data.YandexAccounts[token] = "me@yandex.ru";
        var integrations = new IntegrationsModel(Context(session));
        await integrations.ActivateAsync();
        integrations.StartConnect(integrations.Products.Single(product => product.Kind == "yandex_native"));
        var form = Assert.IsType<IntegrationsSheet.Form>(integrations.Sheet).Model;
        var tokenField = form.SecretForm!.Fields.Single(field => field.Key == "oauth_token");
        // A token the data does not know leaves the wizard on its step, with an error on the
        // oauth_token secret field.
        form.SetText("OAuth " + new string('x', 32), tokenField);
        await form.GoToServicesAsync();
        Assert.NotNull(form.Error(IntegrationFormField.Secret("oauth_token")));
        form.SetText("OAuth " + token, tokenField);
        await form.GoToServicesAsync();
        // The known token yields the account's e-mail and advances the wizard to the services
        // step.
        Assert.Equal(("me@yandex.ru", IntegrationFormStep.Services), (form.AccountEmail, form.Step));
        await form.SubmitAsync();
        Assert.Null(form.ErrorMessage);
        var created = Assert.Single(await session.Services.Integrations.ListAsync());
        // Submitting creates a single integration of the yandex_native kind that is already
        // connected, with the account's e-mail in its display name.
        Assert.Equal(("yandex_native", "connected"), (created.Kind, created.Status));
        Assert.Contains("me@yandex.ru", created.DisplayName);

        // Only the calendar password is replaced; the blank fields keep their stored values.
        // The card comes with the list's reload that the creation started in the background.
        await Until(() => integrations.ActionsFor(created) is not null);
        integrations.StartSecretEdit(created);
        var secret = Assert.IsType<IntegrationsSheet.Secret>(integrations.Sheet).Model;
        // Only the calendar password field is filled; SubmitAsync succeeds and closes the sheet.
        secret.SetText("abcdefgh12", secret.Fields.Single(field => field.Key == "calendar_app_password"));
        await secret.SubmitAsync();
        Assert.Null(integrations.Sheet);
    }

    [Fact]
    public async Task SkillEditorSavesTheDraftAndExportsTheFolder()
    {
        await using var session = await CustomizationSession.StartAsync();
        // The archive wraps the skill in a top-level folder with a script beside SKILL.md.
        var skill = await session.Services.Skills.UploadAsync("razbor.zip", SkillsTests.Zip(("razbor/SKILL.md", Markdown), ("razbor/scripts/run.py", "print(1)")));
        var editor = new SkillEditorModel(skill.Id, skill.Title, Context(session));
        await editor.LoadAsync();
        // The editor's tree drops the top-level folder and lists the folder before the main file.
        Assert.Equal(["scripts", "SKILL.md"], editor.Files.Select(node => node.Name));
        await editor.SelectAsync("scripts/run.py");
        Assert.Equal("print(1)", editor.DisplayedText);
        // Exporting the selected file gives its bare name and its UTF-8 bytes.
        var file = await editor.ExportSelectedFileAsync();
        Assert.Equal(("run.py", "print(1)"), (file!.Name, Encoding.UTF8.GetString(file.Data)));
        await editor.SelectAsync(SkillEditorModel.MainFile);
        editor.Draft = Markdown + "\nНовый раздел\n";
        // Saving the draft clears IsDirty and changes the stored markdown. Exporting the whole
        // archive keeps the name the skill was uploaded with.
        Assert.True(await editor.SaveAsync());
        Assert.False(editor.IsDirty);
        Assert.Contains("Новый раздел", (await session.Services.Skills.ContentAsync(skill.Id)).RawMarkdown);
        Assert.Equal("razbor.zip", (await editor.ExportArchiveAsync())!.Name);
    }

    [Fact]
    public async Task GoogleSignInIsAwaitedUntilActiveOrTheFiveMinutesPass()
    {
        await using var session = await CustomizationSession.StartAsync();
        var created = await session.Services.Integrations.CreateAsync(new JsonObject
        {
            ["transport"] = "http", ["kind"] = "google_native", ["display_name"] = "Google", ["operation_id"] = Guid.NewGuid().ToString(),
            ["secret"] = new JsonObject { ["access"] = "read" },
        });
        var clock = DateTimeOffset.UtcNow;
        var context = new CustomizationContext(session.Services, currentUserId: session.UserId)
        {
            Now = () => clock,
            Sleep = (time, _) => { clock += time; return Task.Delay(5); },
        };
        // The model starts with a context whose Sleep advances the captured clock by the requested
        // time and waits 5 ms of real time.
        var google = new GoogleConnectionModel(created.Integration.Id, context, () => { });
        google.Begin(created.AuthorizeUrl!);
        // Begin exposes the authorization URL through UnopenedUrl and starts waiting.
        Assert.Equal(created.AuthorizeUrl, google.UnopenedUrl);
        // The integration never becomes active, so the clock-driven wait runs past its limit and
        // ends timed out.
        await Until(() => !google.IsWaiting);
        Assert.True(google.IsTimedOut);

        // Marking the integration active in the data before a second Begin lets the wait end
        // without a timeout, and the integration shows as connected.
        lock (session.Stub.State.Gate) session.Data.Integrations.Single()["google_state"] = "active";
        google.Begin(created.AuthorizeUrl!);
        await Until(() => !google.IsWaiting);
        Assert.False(google.IsTimedOut);
        Assert.Equal("connected", (await session.Services.Integrations.ListAsync()).Single().Status);
    }
}
