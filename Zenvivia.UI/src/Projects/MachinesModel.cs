using Zenvivia.Core.Projects;

namespace Zenvivia.UI.Projects;

/// <summary>
/// Какой лист показан поверх раздела.
/// </summary>
public abstract record MachinesSheet
{
    /// <summary>
    /// Показана форма добавления раннера.
    /// </summary>
    public sealed record Add : MachinesSheet;

    /// <summary>
    /// Запрошено исключение раннера.
    /// </summary>
    public sealed record Delete(Runner Runner) : MachinesSheet;

    /// <summary>
    /// Запрошен показ установки раннера.
    /// </summary>
    /// <param name="RunnerId">Кого показать.</param>
    public sealed record Provision(string RunnerId) : MachinesSheet;

    /// <summary>
    /// Идентификатор листа для привязки анимации: одна форма переживает смену раннера.
    /// </summary>
    public string Id => this switch
    {
        Add => "add",
        Provision p => $"provision:{p.RunnerId}",
        Delete d => $"delete:{d.Runner.Id}",
        _ => ""
    };
}

/// <summary>
/// Разделы подключения к Code: раннеры, которые исполняют проекты.
/// </summary>
public sealed class MachinesModel : ProjectsObservable
{
    /// <summary>
    /// Как часто перечитывать раннер, пока он устанавливается.
    /// </summary>
    public static readonly TimeSpan ProvisionInterval = TimeSpan.FromSeconds(3);

    private MachinesSheet? sheet;
    private string? sheetError;
    private bool isSubmitting;
    private bool isReprovisioning;
    private readonly HashSet<string> checkingIds = new(StringComparer.Ordinal);
    private RunnerDraft draft = new();

    /// <summary>
    /// Создаёт раздел подключения к Code.
    /// </summary>
    /// <param name="hub">Общее состояние раздела проектов.</param>
    public MachinesModel(ProjectsHub hub)
    {
        Hub = hub;
        Root = hub;
    }

    /// <summary>
    /// Общее состояние раздела проектов.
    /// </summary>
    public ProjectsHub Hub { get; }

    /// <summary>
    /// Какой лист показан поверх раздела.
    /// </summary>
    public MachinesSheet? Sheet
    {
        get => sheet;
        set => Change(ref sheet, value);
    }

    /// <summary>
    /// Черновик раннера в форме добавления.
    /// </summary>
    public RunnerDraft Draft
    {
        get => draft;
        set => Change(ref draft, value);
    }

    /// <summary>
    /// Текст ошибки листа либо <c>null</c>.
    /// </summary>
    public string? SheetError
    {
        get => sheetError;
        private set => Change(ref sheetError, value);
    }

    /// <summary>
    /// Идёт ли отправка формы сейчас.
    /// </summary>
    public bool IsSubmitting
    {
        get => isSubmitting;
        private set => Change(ref isSubmitting, value);
    }

    /// <summary>
    /// Раннеры, проверяемые прямо сейчас.
    /// </summary>
    public IReadOnlySet<string> CheckingIds => checkingIds;

    /// <summary>
    /// Идёт ли перезапуск установки сейчас.
    /// </summary>
    public bool IsReprovisioning
    {
        get => isReprovisioning;
        private set => Change(ref isReprovisioning, value);
    }

    private INeurocodeApi Code => Hub.Services.Code;

    /// <summary>
    /// Раннеры, которые исполняют проекты.
    /// </summary>
    public IReadOnlyList<Runner> Runners => Hub.Runners;

    /// <summary>
    /// Загружается ли список раннеров.
    /// </summary>
    public bool IsLoading => Hub.IsLoadingRunners && Hub.Runners.Count == 0;

    /// <summary>
    /// Ошибка загрузки раннеров либо <c>null</c>.
    /// </summary>
    public string? LoadError => Hub.Runners.Count == 0 ? Hub.RunnersError : null;

    /// <summary>
    /// Можно ли добавлять раннеры.
    /// </summary>
    public bool CanAdd => Hub.CanAddRunners;

    /// <summary>
    /// Доступен ли раздел. Сбой узнавания включает кнопки назад.
    /// </summary>
    public bool IsEnabled => Hub.Capabilities?.IsEnabled ?? true;

    /// <summary>
    /// Раннер из списка или <c>null</c>.
    /// </summary>
    public Runner? Runner(string id) => Hub.Runners.FirstOrDefault(runner => runner.Id == id);

    /// <summary>
    /// Загружает список раннеров.
    /// </summary>
    public Task LoadAsync() => Hub.ReloadMachinesAsync();

    /// <summary>
    /// Проверяет, жив ли раннер.
    /// </summary>
    /// <param name="runner">Какой раннер.</param>
    public async Task CheckAsync(Runner runner)
    {
        // A second check of the same runner is dropped while one is in flight. No check is made
        // while its install is still running.
        if (checkingIds.Contains(runner.Id) || runner.ProvisionStatus == "running")
        {
            return;
        }

        checkingIds.Add(runner.Id);
        // The set changes outside Change, so observers are told explicitly, once here and once in
        // finally.
        Changed();
        try
        {
            Runner fresh = await Code.CheckRunnerAsync(runner.Id);
            Hub.Replace(fresh);
            Hub.Show(RunnerRules.CheckNotice(fresh));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Hub.Show(new Notice(ProjectsFailures.FailureText(e, "Не удалось проверить раннер"), StatusTone.Danger));
        }
        finally
        {
            // Runs on cancellation too, so the runner never stays marked as checking. The
            // cancellation itself still reaches the caller.
            checkingIds.Remove(runner.Id);
            Changed();
        }
    }

    /// <summary>
    /// Показывает форму добавления.
    /// </summary>
    public void PresentAdd()
    {
        // Every opening of the form gets a new token. The reset after a successful add leaves it
        // empty until the form is opened again.
        Draft = new RunnerDraft { Token = RunnerRules.GenerateToken() };
        SheetError = null;
        Sheet = new MachinesSheet.Add();
    }

    /// <summary>
    /// Создаёт раннер по форме.
    /// </summary>
    public async Task SubmitAddAsync()
    {
        if (!Draft.IsValid || IsSubmitting)
        {
            return;
        }

        IsSubmitting = true;
        SheetError = null;
        // The mode is captured before the await, so the failure text names the kind of runner that
        // was actually sent, even if the draft changes meanwhile.
        RunnerDraftMode mode = Draft.Mode;
        try
        {
            Runner runner = mode == RunnerDraftMode.Ssh
                ? await Code.CreateRunnerAsync(Draft.SshForm)
                : await Code.CreateRunnerAsync(Draft.AddressForm);
            // The new runner enters the list at once; the reload that follows brings the rest of
            // the list up to date.
            Hub.Replace(runner);
            // The sheet closes only on success. On failure it stays open and shows SheetError
            // instead.
            Sheet = null;
            Draft = new RunnerDraft();
            Hub.Show(RunnerRules.AddedNotice(runner));
            await Hub.ReloadMachinesAsync();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            SheetError = ProjectsFailures.FailureText(e,
                mode == RunnerDraftMode.Ssh
                    ? "Не удалось добавить ВМ"
                    : "Не удалось добавить раннер");
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    /// <summary>
    /// Показывает подтверждение исключения.
    /// </summary>
    /// <param name="runner">Какой раннер.</param>
    public void PresentDelete(Runner runner)
    {
        // Clears any error left over from an earlier sheet.
        SheetError = null;
        Sheet = new MachinesSheet.Delete(runner);
    }

    /// <summary>
    /// Исключает раннер.
    /// </summary>
    /// <param name="runner">Какой раннер.</param>
    public async Task SubmitDeleteAsync(Runner runner)
    {
        // Add and delete share IsSubmitting, so only one of them can run at a time.
        if (IsSubmitting)
        {
            return;
        }

        IsSubmitting = true;
        try
        {
            await Code.DeleteRunnerAsync(runner.Id);
            // The runner leaves the list as soon as the server accepts, without waiting for the
            // reload.
            Hub.RemoveRunner(runner.Id);
            Sheet = null;
            Hub.Show(new Notice("Раннер удалён, его воркспейсы переведены на встроенный", StatusTone.Accent));
            await Hub.ReloadMachinesAsync();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            SheetError = ProjectsFailures.FailureText(e, "Не удалось удалить раннер");
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    /// <summary>
    /// Показывает установку раннера.
    /// </summary>
    /// <param name="runner">Какой раннер.</param>
    public void PresentProvision(Runner runner) => Sheet = new MachinesSheet.Provision(runner.Id);

    /// <summary>
    /// Перечитывает один раннер. Если не вышло, прежняя копия остаётся.
    /// </summary>
    /// <param name="runnerId">Кого перечитать.</param>
    public async Task RefreshAsync(string runnerId)
    {
        // A null result leaves the existing entry untouched, so a failed refresh never blanks a
        // runner.
        Runner? fresh = await Attempt.OrNull(() => Code.RunnerAsync(runnerId));
        if (fresh is not null)
        {
            Hub.Replace(fresh);
        }
    }

    /// <summary>
    /// Перечитывает устанавливающиеся раннеры, пока страница открыта. Отмена тихо завершает.
    /// </summary>
    /// <param name="cancellation">На случай ухода со страницы.</param>
    public async Task WatchInstallsAsync(CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                // The first refresh comes one interval (3 s) after the watch starts, not right
                // away. A cancelled sleep ends the loop without throwing.
                await Hub.Environment.Sleep(ProvisionInterval, cancellation);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // A snapshot is taken, since each refresh replaces entries in Hub.Runners. Runners are
            // refreshed one after another.
            foreach (Runner runner in Hub.Runners.Where(runner => runner.ProvisionStatus == "running").ToList())
            {
                // Checked between runners, so leaving the page stops a batch partway through.
                if (cancellation.IsCancellationRequested)
                {
                    return;
                }

                await RefreshAsync(runner.Id);
            }
        }
    }

    /// <summary>
    /// Запускает установку раннера заново.
    /// </summary>
    /// <param name="runnerId">Какой раннер.</param>
    public async Task ReprovisionAsync(string runnerId)
    {
        // One flag covers all runners: while any reprovision runs, requests for every runner are
        // ignored.
        if (IsReprovisioning)
        {
            return;
        }

        IsReprovisioning = true;
        try
        {
            Hub.Replace(await Code.ProvisionRunnerAsync(runnerId));
            Hub.Show(new Notice("Установка запущена заново", StatusTone.Accent));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Hub.Show(new Notice(ProjectsFailures.FailureText(e, "Не удалось запустить установку"), StatusTone.Danger));
        }
        finally
        {
            IsReprovisioning = false;
        }
    }

    /// <summary>
    /// Просит закрыть лист кнопкой. Во время отправки игнорируется.
    /// </summary>
    public void DismissSheet()
    {
        // Closing is refused mid-request, so the sheet cannot vanish while its result or error is
        // still pending.
        if (IsSubmitting)
        {
            return;
        }

        Sheet = null;
        SheetError = null;
    }

    /// <summary>
    /// Устанавливает ошибку листа в тестах.
    /// </summary>
    /// <param name="sheetError">Ошибка листа.</param>
    public void Seed(string? sheetError) => SheetError = sheetError;
}
