/*
 * Builds the modal sheets for the machines screen. Build picks one of three sheets from the
 * MachinesSheet case (adding a runner, following one runner's provisioning log, or confirming
 * deletion), and any other case gets an empty Panel. Every input reads and writes model.Draft, a
 * record that each edit replaces with a `with` copy, so the fields, the submit button's enabled
 * state and its caption all see the same current draft. The add form switches between SSH fields
 * and address-and-token fields by Draft.Mode, and the SSH branch switches again by Draft.Auth. The
 * provisioning sheet keeps no data of its own and redraws from model.Runner(runnerId) while
 * model.RefreshAsync runs through Ui.Live.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;
using Zenvivia.Core.Projects;

namespace Zenvivia.UI.Projects;

static class MachinesSheets
{
	/// <summary>
	/// The delete case passes the error and submitting state to the confirm sheet as lambdas rather
	/// than values, so they are read from the model when used, not frozen at build time.
	/// </summary>
	public static Control Build(MachinesModel model, MachinesSheet sheet) => sheet switch
	{
		MachinesSheet.Add => AddRunner(model),
		MachinesSheet.Provision provision => ProvisionLog(model, provision.RunnerId),
		MachinesSheet.Delete delete => Parts.ConfirmSheet("Удаление раннера",
			$"Удалить раннер «{delete.Runner.Name}»? Воркспейсы на нём перейдут на встроенный раннер, файлы на самой ВМ останутся.",
			() => Ui.Guard(model.SubmitDeleteAsync(delete.Runner)), model.DismissSheet, "Удалить", () => model.SheetError, () => model.IsSubmitting),
		_ => new Panel(),
	};

	public static Control AddRunner(MachinesModel model)
	{
		// Cancel, like the whole form below, is disabled while IsSubmitting is true.
		var cancel = Ui.Enabled(Ui.Button("Отмена", "secondary", model.DismissSheet), () => !model.IsSubmitting);
		// Submit needs both a valid draft and no submit in flight. Its caption is not set here
		// because the watch just below sets it from the mode.
		var submit = Ui.Enabled(Ui.Classes(new Button
		{
			Command = Ui.Do(model.SubmitAddAsync),
			IsDefault = true,
		}, "primary"), () => model.Draft.IsValid && !model.IsSubmitting);

		// The caption follows the mode: SSH mode installs and then connects, address mode only
		// connects.
		Ui.Watch(() => model.Draft.Mode == RunnerDraftMode.Ssh,
			ssh => submit.Content = ssh ? "Установить и подключить" : "Подключить");

		// Only the name passes through ProjectsText.Prefix(value, 120) before it is stored; the
		// other fields store exactly what was typed.
		var name = new FormField
		{
			Label = "Название машины",
			Content = Ui.Bound(new TextInput { PlaceholderText = "Например, сервер в офисе" },
				() => model.Draft.Name, value => model.Draft = model.Draft with { Name = ProjectsText.Prefix(value, 120) }),
		};

		// The mode tabs copy the draft with only Mode changed, so switching tabs keeps whatever
		// was typed in the other branch. The error line exists only while SheetError is not null.
		var form = Ui.Enabled(Ui.Column(16f,
			Ui.Align(Ui.Tabs(() => model.Draft.Mode, mode => model.Draft = model.Draft with { Mode = mode },
				(RunnerDraftMode.Ssh, "Установить по SSH"), (RunnerDraftMode.Address, "Адрес и токен")), HorizontalAlignment.Left),
			Parts.HintText(() => model.Draft.Mode == RunnerDraftMode.Ssh
				? "Установим раннер на вашу ВМ. Нужны публичный адрес и права root или sudo. Установим Docker, соберём образы, запустим раннер с TLS и откроем порт 8090 в файрволе. Данные доступа хранятся зашифрованными."
				: "Укажите адрес и токен установленного раннера. Для новой ВМ используйте инструкцию ниже."),
			name,
			Ui.Switch(() => model.Draft.Mode == RunnerDraftMode.Ssh, ssh => ssh ? SshFields(model) : AddressFields(model)),
			Ui.When(() => model.SheetError is not null, () => Parts.InlineError(() => model.SheetError))), () => !model.IsSubmitting);

		var sheet = new SheetScaffold
		{
			Title = "Подключить машину",
			CloseCommand = Ui.Do(model.DismissSheet),
			Width = 560,
			Height = 660,
			Footer = { cancel, submit },
			Content = form,
		};

		// The notice overlay is layered over the sheet so notices from model.Hub show above it.
		return Ui.Layers(sheet, Parts.NoticeOverlay(model.Hub));
	}

	static Control SshFields(MachinesModel model)
	{
		var host = new FormField
		{
			Label = "IP-адрес или домен",
			Hint = "Публичный адрес машины для подключения по SSH. Без https:// и номера порта.",
			Content = Ui.Bound(new TextInput { PlaceholderText = "Например, vm.example.com" },
				() => model.Draft.Host, value => model.Draft = model.Draft with { Host = value }),
		};
		// The port error appears only for non-empty text that RunnerRules rejects. An empty field
		// shows no error, while "0" or "70000" shows "1 to 65535".
		var port = Ui.With(new FormField
		{
			Label = "Порт SSH",
			Hint = "Обычно 22.",
			Content = Ui.Bound(new TextInput { PlaceholderText = "22" },
				() => model.Draft.Port, value => model.Draft = model.Draft with { Port = value }),
		}, () => model.Draft.Port.Length > 0 && !RunnerRules.IsPortValid(model.Draft.Port),
			(field, invalid) => field.Error = invalid ? "От 1 до 65535" : null);
		// The endpoint grid is "*,12,120": the host fills column 0, column 1 is a 12-pixel gap,
		// and the port takes the 120-pixel column 2.
		Grid.SetColumn(port, 2);

		var endpoint = new Grid { ColumnDefinitions = new("*,12,120") };
		endpoint.Children.Add(host);
		endpoint.Children.Add(port);
		// Top alignment keeps both fields level when one grows taller, for example when the port
		// shows its error.
		host.VerticalAlignment = VerticalAlignment.Top;
		port.VerticalAlignment = VerticalAlignment.Top;

		var username = new FormField
		{
			Label = "Пользователь SSH",
			Hint = "Имя учётной записи на машине: root или пользователь с правами sudo.",
			Content = Ui.Bound(new TextInput { PlaceholderText = "Например, root или ubuntu" },
				() => model.Draft.Username, value => model.Draft = model.Draft with { Username = value }),
		};
		var method = new FormField
		{
			Label = "Способ входа",
			Content = Ui.Align(Ui.Tabs(() => model.Draft.Auth, auth => model.Draft = model.Draft with { Auth = auth },
				(RunnerDraftAuth.Password, "Пароль"), (RunnerDraftAuth.Key, "SSH-ключ")), HorizontalAlignment.Left),
		};
		// The cast to Control gives both branches of the conditional one type. The password and
		// the private key are separate draft fields, so switching the tab does not clear either
		// one.
		var secret = Ui.Switch(() => model.Draft.Auth, way => way == RunnerDraftAuth.Password
			? (Control)new FormField
			{
				Label = "Пароль пользователя SSH",
				Content = Ui.Bound(new TextInput { PlaceholderText = "Пароль выбранного пользователя", IsSecure = true },
					() => model.Draft.Password, value => model.Draft = model.Draft with { Password = value }),
			}
			: new FormField
			{
				Label = "Приватный SSH-ключ",
				Hint = "Откройте файл приватного ключа, например id_ed25519 или id_rsa, и скопируйте его содержимое. Файл с расширением .pub — публичный ключ, он не подходит.",
				Content = Ui.Area("Вставьте приватный ключ целиком, включая строки BEGIN и END", 80,
					() => model.Draft.PrivateKey, value => model.Draft = model.Draft with { PrivateKey = value }),
			});

		return Ui.Column(16f, [endpoint, username, method, secret]);
	}

	static Control AddressFields(MachinesModel model)
	{
		var endpoint = new FormField
		{
			Label = "HTTPS-адрес раннера",
			Hint = "Адрес установленного раннера вместе с https:// и портом. Он должен быть доступен серверу Jalnezoа; стандартный порт — 8090.",
			Content = Ui.Bound(new TextInput { PlaceholderText = "https://vm.example.com:8090" },
				() => model.Draft.BaseUrl, value => model.Draft = model.Draft with { BaseUrl = value }),
		};
		var token = new FormField
		{
			Label = "Токен раннера",
			Hint = "Значение RUNNER_TOKEN из настроек раннера на машине. Для новой установки токен уже создан. Если раннер установлен, замените его токеном раннера.",
			Content = Ui.Bound(new TextInput { PlaceholderText = "Вставьте токен установленного раннера", IsSecure = true },
				() => model.Draft.Token, value => model.Draft = model.Draft with { Token = value }),
		};
		// Unlike the port, the certificate error depends only on
		// RunnerRules.IsCertificatePlausible, so how an empty field is treated is decided there.
		var certificate = Ui.With(new FormField
		{
			Label = "Сертификат TLS · необязательно",
			Hint = "Нужен только для самоподписанного сертификата: скопируйте содержимое /var/lib/neurocode/tls/cert.pem на машине — весь текст от BEGIN CERTIFICATE до END CERTIFICATE. Если сертификат выдан центром сертификации, оставьте поле пустым.",
			Content = Ui.Area("Вставьте содержимое файла cert.pem", 70,
				() => model.Draft.Certificate, value => model.Draft = model.Draft with { Certificate = value }),
		}, () => RunnerRules.IsCertificatePlausible(model.Draft.Certificate),
			(field, plausible) => field.Error = plausible ? null : "Вставьте сертификат целиком, включая строки BEGIN CERTIFICATE и END CERTIFICATE.");

		// This flag is a captured local, not model state. It lives as long as the closures below
		// and is reset to false whenever AddressFields is built again.
		var showsManualInstall = false;
		var chevron = new Decorator { Width = 12 };
		Ui.Watch(() => showsManualInstall, shown => chevron.Child =
			Ui.Icon(shown ? "chevron.down" : "chevron.right", 12, "Nk.TextSecondary"));

		var manual = Ui.Named(Ui.Classes(new Button
		{
			Content = Ui.Row(8,
				chevron,
				Ui.Brush(Ui.Text("Установить раннер вручную", "labelStrong"),
					TextBlock.ForegroundProperty, "Nk.Text")),
		}, "plain"), "Установить раннер вручную");
		// The flag lives outside the model, so the toggle also calls model.Hub.Pulse() to let the
		// watch and the When that read the flag notice the change.
		manual.Command = Ui.Do(() =>
		{
			showsManualInstall = !showsManualInstall;
			model.Hub.Pulse();
		});

		var details = Ui.When(() => showsManualInstall, () =>
		{
			// The button is created with a no-op action and its Command is replaced next, because
			// the command's lambda needs the copy variable itself, which it cannot reference in
			// its own initializer.
			var copy = Ui.Button("Скопировать команду", "secondary", () => { });
			copy.Command = Ui.Do(async () =>
			{
				// The success notice is shown only after the copy has finished. It always copies
				// the draft's current InstallCommand.
				await Pasteboard.CopyAsync(copy, model.Draft.InstallCommand);
				model.Hub.Show(new Notice("Команда скопирована", StatusTone.Success));
			});
			// Four numbered instructions come first, then the copy button, then the command itself
			// in a code block capped at 200 pixels high.
			return Ui.Column(12f,
				Ui.Column(6f,
					Step(1, "Подготовьте Docker 24+ с Compose и доступом к сокету Docker."),
					Step(2, "Соберите образ из infra/code-runner репозитория бэка или возьмите готовый из реестра."),
					Step(3, "Выполните команду на ВМ. Она сохранит токен в env-file с правами 600 и выпустит сертификат. Откройте порт 8090 для сервера Jalnezoа."),
					Step(4, "Вставьте выведенный сертификат в поле выше и подключите машину.")),
				copy,
				Parts.CodeBlock(() => model.Draft.InstallCommand, maxHeight: 200));
		});

		return Ui.Column(16f, endpoint, token, certificate, Ui.Column(12f, manual, details));
	}

	/// <summary>
	/// The number sits in a 16-pixel column docked left, right-aligned with an 8-pixel right
	/// margin, so "1." through "4." line up. The wrapped label fills the rest of the row.
	/// </summary>
	static Control Step(int number, string text)
	{
		var count = Ui.Margin(Ui.Docked(Ui.Width(Ui.Text($"{number}.", "caption secondary"), 16), Dock.Left), 0, 0, 8, 0);
		count.TextAlignment = Avalonia.Media.TextAlignment.Right;
		var label = Ui.Brush(Ui.Wrapped(Ui.Text(text, "caption")), TextBlock.ForegroundProperty, "Nk.Text");
		return new DockPanel { Children = { count, label } };
	}

	public static Control ProvisionLog(MachinesModel model, string runnerId)
	{
		var close = Ui.Button("Закрыть", "secondary", model.DismissSheet);
		close.IsDefault = true;

		// Собственных данных у этого окна нет: каждый проход переотрисовывает содержимое по свежей
		// записи раннера из кэша, который пополняет опрос.
		var sheet = new SheetScaffold
		{
			CloseCommand = Ui.Do(model.DismissSheet),
			Width = 560,
			Height = 520,
			Footer = { close },
			Content = Ui.Switch(() => model.Runner(runnerId), runner => runner is null
				? Parts.HintText("Раннер больше недоступен.")
				: ProvisionBody(model, runner)),
		};
		// If the runner disappears, the title falls back to an empty name and the subtitle to
		// null.
		Ui.Watch(() => model.Runner(runnerId)?.Name ?? "", name => sheet.Title = $"Установка раннера «{name}»");
		Ui.Watch(() => model.Runner(runnerId)?.BaseUrl, address => sheet.Subtitle = address);
		// Ui.Live keeps calling model.RefreshAsync for this runner, which supplies the fresh
		// records the switch above redraws from.
		Ui.Live(() => model.RefreshAsync(runnerId));

		return Ui.Layers(sheet, Parts.NoticeOverlay(model.Hub));
	}

	static Control ProvisionBody(MachinesModel model, Runner runner)
	{
		// The status strings handled are "running", "failed" and "done"; any other value gets a
		// neutral badge.
		var inProgress = runner.ProvisionStatus == "running";
		var badge = new Badge
		{
			Text = RunnerRules.ProvisionStatusLabel(runner.ProvisionStatus),
			Tone = runner.ProvisionStatus switch
			{
				"failed" => KitTone.Danger,
				"running" => KitTone.Accent,
				"done" => KitTone.Success,
				_ => KitTone.Neutral,
			},
		};
		// The busy label is added only while installation runs; otherwise null is passed in its
		// place.
		var status = Ui.Row(12, badge, inProgress ? Parts.BusyLabel("Идёт установка") : null);

		// There is no reinstall button while installation runs. After a failure it reads "retry
		// installation", in any other state "reinstall", and it is disabled while IsReprovisioning
		// is true.
		Control status_row = inProgress
			? Ui.Spread(status)
			: Ui.Spread(status, Ui.Enabled(Ui.Button(
				runner.ProvisionStatus == "failed" ? "Повторить установку" : "Переустановить",
				"secondary", () => model.ReprovisionAsync(runner.Id)), () => !model.IsReprovisioning));

		var content = Ui.Column(16f, status_row);

		// An empty log shows a hint instead of an empty group.
		if (runner.ProvisionLog.Count == 0)
			content.Children.Add(Parts.HintText("Шагов установки пока нет."));
		else
			content.Children.Add(Parts.Group(runner.ProvisionLog.Select(StepRow).ToArray()));

		// Only the first failed step's output is shown. A failed step whose Output is empty or
		// null matches nothing, so no code block is added.
		if (runner.ProvisionLog.FirstOrDefault(step => step.Status == "failed") is { Output.Length: > 0 } failed)
			content.Children.Add(Parts.CodeBlock(failed.Output, true, 180));

		return content;
	}

	static Control StepRow(ProvisionStep step)
	{
		// Every status other than "running" or "failed", unknown values included, is drawn as a
		// done checkmark.
		var (icon, color, name) = step.Status switch
		{
			"running" => ("ellipsis.circle", "Nk.TextSecondary", "выполняется"),
			"failed" => ("xmark.circle", "Nk.Danger", "не удалось"),
			_ => ("checkmark.circle", "Nk.Success", "готово"),
		};
		// The icon is centered in an 18-pixel panel so all rows line up, and the Russian status
		// word is attached to it through Ui.Named.
		var mark = Ui.Named(new Panel
		{
			Width = 18,
			Children =
			{
				Ui.Align(Ui.Icon(icon, 16, color), HorizontalAlignment.Center),
			},
		}, name);
		var row = Ui.Row(12,
			mark,
			Ui.Brush(Ui.Text(RunnerRules.ProvisionStepLabel(step.Step), "label"), TextBlock.ForegroundProperty, "Nk.Text"));
		// Each row gets 16 pixels of horizontal and 10 of vertical margin inside the group.
		row.Margin = new(16, 10);
		return row;
	}
}
