/*
 * Exercises the integrations service against the stub server. It covers idempotent creation keyed
 * by operation id, updates, verification, tool grouping, secret update and delete. It also covers
 * the Yandex account lookup and email check, the Telegram login steps and flood limit, and the
 * Google sign-in link. The last test checks the SecretForm field rules offline, with no session.
 * Payload builds the create body shared by the server tests.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zenvivia.Core;
using Zenvivia.Core.Customization;

namespace Zenvivia.Tests.Customization;

/// <summary>Integrations (MCP servers) through the Core service against the stand-in, and the secret form rules.</summary>
public sealed class IntegrationsTests
{
    /// <summary>
    /// The secret is deep-cloned because a JsonNode can have only one parent, and the same secret
    /// object is reused across several payloads.
    /// </summary>
    private static JsonObject Payload(string kind, string name, string operation, JsonObject? secret = null) => new()
    {
        ["transport"] = "stdio", ["kind"] = kind, ["display_name"] = name, ["operation_id"] = operation, ["secret"] = secret?.DeepClone() ?? new JsonObject(),
    };

    [Fact]
    public async Task CreateIsIdempotentAndTheConnectionIsManaged()
    {
        await using var session = await CustomizationSession.StartAsync();
        var integrations = session.Services.Integrations;
        Assert.Contains(await integrations.CatalogAsync(), item => item.Kind == "yandex_tracker");
        Assert.True(await integrations.IsDurableCreationSupportedAsync());
        var operation = Guid.NewGuid().ToString();
        var secret = new JsonObject { ["oauth_token"] = new string('a', 24), ["org_type"] = "yandex_360", ["org_id"] = "123" };
        var created = await integrations.CreateAsync(Payload("yandex_tracker", "Трекер", operation, secret));
        // Repeating the create with the same operation id returns the same integration instead of
        // adding a second one.
        Assert.Equal(created.Integration.Id, (await integrations.CreateAsync(Payload("yandex_tracker", "Трекер", operation, secret))).Integration.Id);
        // A new operation id with the same kind and secret is refused with
        // mcp_integration_already_exists.
        var duplicate = await Assert.ThrowsAsync<ApiException>(() => integrations.CreateAsync(Payload("yandex_tracker", "Трекер", Guid.NewGuid().ToString(), secret)));
        Assert.Equal("mcp_integration_already_exists", duplicate.Server!.Code);

        var id = created.Integration.Id;
        Assert.Equal("Трекер 2", (await integrations.UpdateAsync(id, displayName: "Трекер 2")).DisplayName);
        Assert.False((await integrations.UpdateAsync(id, isEnabled: false)).IsEnabled);
        Assert.Equal("connected", (await integrations.VerifyAsync(id)).Status);
        var tools = await integrations.ToolsAsync(id);
        // The stub's tools fall into the interactive and read-only groups, in that order.
        Assert.Equal([ToolGroup.Interactive, ToolGroup.ReadOnly], ToolGroups.Grouped(tools).Select(group => group.Group));
        var card = await integrations.CardAsync(id);
        Assert.True(card.Actions.CanRename && card.Actions.CanDelete);
        await integrations.UpdateSecretAsync(id, new Dictionary<string, string> { ["org_id"] = "456" });
        await integrations.DeleteAsync(id);
        Assert.Empty(await integrations.ListAsync());
    }

    [Fact]
    public async Task YandexAccountIsLookedUpAndAMismatchedEmailRefused()
    {
        await using var session = await CustomizationSession.StartAsync();
        // The token data.json gives the stand-in's Yandex 360 account.
        var (token, email) = session.Stub.State.Data["customization"]!["yandex_accounts"]!.AsObject().Select(pair => (pair.Key, (string)pair.Value!)).Single();
        Assert.Equal(email, await session.Services.Yandex.EmailAsync(token));
        // A 30-character token the stub does not know makes the lookup throw
        // YandexAccountException.
        await Assert.ThrowsAsync<YandexAccountException>(() => session.Services.Yandex.EmailAsync(new string('x', 30)));

        // The server refuses the create when the given email differs from the one the token
        // belongs to.
        var refused = await Assert.ThrowsAsync<ApiException>(() => session.Services.Integrations.CreateAsync(
            Payload("yandex_native", "Яндекс", Guid.NewGuid().ToString(), new JsonObject { ["email"] = "other@yandex.ru", ["oauth_token"] = token })));
        Assert.Equal("email_mismatch", refused.Server!.Code);
        var created = await session.Services.Integrations.CreateAsync(
            Payload("yandex_native", "Яндекс", Guid.NewGuid().ToString(), new JsonObject { ["email"] = email, ["oauth_token"] = token }));
        // Setting a calendar app password leaves the calendar in the pending state.
        Assert.Equal("pending", (await session.Services.Integrations.UpdateSecretAsync(created.Integration.Id, new Dictionary<string, string> { ["calendar_app_password"] = "abcdefgh" })).CalendarState);
    }

    [Fact]
    public async Task TelegramLoginGoesThroughCodeAndPasswordAndWaitsOnFlood()
    {
        await using var session = await CustomizationSession.StartAsync();
        var integrations = session.Services.Integrations;
        var id = (await integrations.CreateAsync(Payload("telegram_native", "Telegram", Guid.NewGuid().ToString()))).Integration.Id;
        // A password is registered for this phone, so login must go through both the code step and
        // the password step.
        lock (session.Stub.State.Gate) session.Data.TelegramPasswords["+79991234567"] = "secret";
        Assert.True((await integrations.TelegramStatusAsync(id)).IsAuthorizationRequired);

        // Sending a code before any start is refused with login_not_started.
        var notStarted = await Assert.ThrowsAsync<ApiException>(() => integrations.TelegramLoginAsync(id, new TelegramLoginStep.Code("00000")));
        Assert.Equal("login_not_started", TelegramLoginFailure.FromError(notStarted).Code);
        Assert.Equal(TelegramState.Code, (await integrations.TelegramLoginAsync(id, new TelegramLoginStep.Start("+79991234567"))).State);
        // Because a password is registered, a correct code leads to the Password state rather than
        // Active.
        Assert.Equal(TelegramState.Password, (await integrations.TelegramLoginAsync(id, new TelegramLoginStep.Code("34567"))).State);
        var active = await integrations.TelegramLoginAsync(id, new TelegramLoginStep.Password("secret"));
        Assert.Equal(TelegramState.Active, active.State);
        Assert.NotNull(active.Account);

        var other = (await integrations.CreateAsync(Payload("telegram_native", "Telegram 2", Guid.NewGuid().ToString()))).Integration.Id;
        // Three starts for the same phone succeed. The fourth is refused with flood_wait, and
        // TelegramLoginFailure reads a RetryAfter of 30.
        for (var attempt = 0; attempt < 3; attempt++) await integrations.TelegramLoginAsync(other, new TelegramLoginStep.Start("+79990000001"));
        var flood = TelegramLoginFailure.FromError(await Assert.ThrowsAsync<ApiException>(() => integrations.TelegramLoginAsync(other, new TelegramLoginStep.Start("+79990000001"))));
        Assert.Equal(("flood_wait", 30), (flood.Code, flood.RetryAfter));
    }

    [Fact]
    public async Task GoogleConnectionOffersItsSignInUntilActive()
    {
        await using var session = await CustomizationSession.StartAsync();
        var created = await session.Services.Integrations.CreateAsync(
            Payload("google_native", "Google", Guid.NewGuid().ToString(), new JsonObject { ["access"] = "write", ["allow_send"] = true }));
        Assert.Equal("https", created.AuthorizeUrl!.Scheme);
        var status = await session.Services.Integrations.GoogleStatusAsync(created.Integration.Id);
        Assert.False(status.IsActive);
        Assert.NotNull(status.AuthorizeUrl);
        // The browser stand-in's way: follow the sign-in page at the stand-in's own https address.
        using (var browser = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator }))
            (await browser.GetAsync(status.AuthorizeUrl, TestContext.Current.CancellationToken)).EnsureSuccessStatusCode();
        status = await session.Services.Integrations.GoogleStatusAsync(created.Integration.Id);
        Assert.True(status.IsActive);
        // The write access requested at creation shows up as the gmail service's level.
        Assert.Equal("write", status.Services.Get("gmail"));
    }

    [Fact]
    public void SecretFieldsNormaliseAndCheckTheirFormats()
    {
        var token = SecretForm.YandexTracker.Fields.Single(field => field.Key == "oauth_token");
        // A token with the OAuth prefix and 24 characters passes. A blank value gets the
        // enter-token message, and a short value fails.
        Assert.Null(token.ValidationError("OAuth " + new string('a', 24)));
        Assert.Equal("Введите токен", token.ValidationError("  "));
        Assert.NotNull(token.ValidationError("короткий"));
        var organization = SecretForm.YandexTracker.Fields.Single(field => field.Key == "org_type");
        // With an empty options dictionary, the organisation field offers its two fixed values.
        // Any value outside them fails.
        var options = organization.Options(new Dictionary<string, IReadOnlyList<string>>());
        Assert.Equal(["yandex_360", "yandex_cloud"], options.Select(option => option.Value));
        Assert.NotNull(organization.ValidationError("other", options));

        // A webhook passes with user id 1, but not with 000 and not with a query string.
        Assert.True(SecretField.IsBitrixWebhook("https://portal.bitrix24.ru/rest/1/abc123/"));
        Assert.False(SecretField.IsBitrixWebhook("https://portal.bitrix24.ru/rest/000/abc123/"));
        Assert.False(SecretField.IsBitrixWebhook("https://portal.bitrix24.ru/rest/1/abc123/?x=1"));
        Assert.Null(SecretForm.GoogleNative.Fields.Single(field => field.Key == "allow_send").ValidationError(""));
        // Normalising a bot token strips its leading bot prefix.
        Assert.Equal("12345:" + new string('A', 30), SecretForm.TelegramBot.Fields[0].Normalized("bot12345:" + new string('A', 30)));

        // ResolvedLink uses the fallback link unless the dictionary holds an entry under the
        // field's key.
        Assert.Equal("https://help/", token.ResolvedLink(new Dictionary<string, string>(), "https://help/")!.Value.Url.ToString());
        Assert.Equal("https://override/", token.ResolvedLink(new Dictionary<string, string> { ["oauth_token"] = "https://override/" }, "https://help/")!.Value.Url.ToString());
        // The organisation id is trimmed and appended to the name in parentheses.
        Assert.Equal("Трекер (1234567)", SecretForm.YandexTracker.DefaultDisplayName("Трекер", new Dictionary<string, string> { ["org_id"] = " 1234567 " }));
        Assert.Equal(["oauth_token"], SecretForm.YandexNative.MainFields.Select(field => field.Key));
        // The native Yandex form shows only the token as a main field and takes email as its
        // account field.
        Assert.Equal(("email", "Календарь и Телемост"), (SecretForm.YandexNative.AccountField!.Key, SecretForm.YandexNative.ServicesTitle));
    }
}
