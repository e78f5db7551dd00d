/*
 * View model for the list of knowledge bases. It loads the bases through the services, filters
 * them by a text query and sorts them by name or creation date. It exposes a flat row list (one
 * header, then one BaseRow per base) and the content of an optional create or delete sheet. Each
 * state change goes through Changed, which rebuilds the rows, then the sheet content, then raises
 * a notification. A generation counter discards stale loads. Saves guard against overlap, close
 * their sheet on success and reload. Opening a base swaps in a files model, which is disposed when
 * it is replaced or closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenvivia.Core.Knowledge;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Knowledge;

public abstract record BasesSheet
{

    /// <summary>
    /// A Delete sheet is identified by the id of its base and any Create sheet by one fixed id.
    /// SaveAsync uses this to tell whether the user is still on the same sheet, and RebuildSheet
    /// uses it as the ConfirmSheet key.
    /// </summary>
    public string Id => this is Delete delete ? "delete:" + delete.Base.Id : "create";

    public sealed record Create : BasesSheet;

    public sealed record Delete(KnowledgeBase Base) : BasesSheet;
}

/// <summary>
/// Only one column is ever sorted at a time, because Order returns None for the column that is not
/// the current sort column.
/// </summary>
public sealed record BasesTableHeader(
    ColumnOrder NameOrder,
    ColumnOrder CreatedOrder,
    Command SortByNameCommand,
    Command SortByCreatedCommand)
{

    public string NameSymbol => ColumnOrders.Symbol(NameOrder);

    public string CreatedSymbol => ColumnOrders.Symbol(CreatedOrder);

    public bool IsNameSorted => NameOrder != ColumnOrder.None;

    public bool IsCreatedSorted => CreatedOrder != ColumnOrder.None;

    public string NameOrderText => ColumnOrders.Text(NameOrder);

    public string CreatedOrderText => ColumnOrders.Text(CreatedOrder);
}

public static class ColumnOrders
{

    /// <summary>
    /// Every value other than Ascending or Descending, including None, falls to the default symbol,
    /// which marks a column as unsorted.
    /// </summary>
    public static string Symbol(ColumnOrder order) => order switch
    {
        ColumnOrder.Ascending => "chevron.up",
        ColumnOrder.Descending => "chevron.down",
        _ => "chevron.up.chevron.down",
    };

    /// <summary>
    /// The default arm covers None, so unsorted columns still get a text.
    /// </summary>
    public static string Text(ColumnOrder order) => order switch
    {
        ColumnOrder.Ascending => "по возрастанию",
        ColumnOrder.Descending => "по убыванию",
        _ => "без сортировки",
    };
}

/// <summary>
/// One table row wrapping a base. Its commands call back into the owning model instead of acting on
/// their own.
/// </summary>
public sealed class BaseRow
{

    readonly KnowledgeBasesModel owner;

    public BaseRow(KnowledgeBase @base, KnowledgeBasesModel owner)
    {
        this.owner = owner;
        Base = @base;
        OpenCommand = new Command(() => owner.OpenAsync(@base));
        // Deleting from a row only opens the confirmation sheet; the service call happens later in
        // ConfirmDeleteAsync.
        DeleteCommand = new Command(() => owner.Sheet = new BasesSheet.Delete(@base));
    }

    public KnowledgeBase Base { get; }

    public string Name => Base.Name;

    public string Description => Base.Description;

    /// <summary>
    /// The invariant culture keeps the digit formatting the same whatever the user's locale is.
    /// </summary>
    public string FilesText => Base.FileIds.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public string CreatedText => FileFormat.DateLabel(Base.CreatedAt);

    /// <summary>
    /// The description is added on a second line only when it is non-empty.
    /// </summary>
    public string Tooltip => Base.Description.Length > 0 ? Base.Name + "\n" + Base.Description : Base.Name;

    public string AccessibleValue => FileFormat.FilesCount(Base.FileIds.Count) + ", создана " + CreatedText;

    public Command OpenCommand { get; }

    public Command DeleteCommand { get; }

    /// <summary>
    /// A new array with new items is built on every read.
    /// </summary>
    public IReadOnlyList<KnowledgeMenuItem> Menu => new[]
    {
        new KnowledgeMenuItem("Открыть", () => owner.OpenAsync(Base)),
        new KnowledgeMenuItem("Удалить", () => owner.Sheet = new BasesSheet.Delete(Base), true),
    };
}

public sealed class KnowledgeBasesModel : Observable
{

    readonly KnowledgeServices services;
    readonly KnowledgeNoticeCenter notices;
    readonly KnowledgeLifetime lifetime;
    /// <summary>
    /// A factory that is passed unchanged to each files model this class creates.
    /// </summary>
    readonly Func<IKnowledgeFilePanels> panels;

    LoadPhase phase = LoadPhase.Idle;
    IReadOnlyList<KnowledgeBase> bases = Array.Empty<KnowledgeBase>();
    string query = "";
    /// <summary>
    /// Newest first by default: the Created column with Ascending set to false.
    /// </summary>
    BasesSort sort = new(BasesSortColumn.Created, false);
    BasesSheet? sheet;
    string? sheetError;
    bool isSaving;
    KnowledgeBaseFilesModel? opened;
    bool isRichUploadEnabled;
    /// <summary>
    /// LoadAsync increments this on each call, and a response is applied only if its captured value
    /// still matches.
    /// </summary>
    int generation;

    /// <summary>
    /// While the same sheet stays open, this object is reused across rebuilds and only refreshed.
    /// </summary>
    object? sheetContent;

    IReadOnlyList<object> tableRows = Array.Empty<object>();
    /// <summary>
    /// The bases list instance and the query and sort used for the last row rebuild, kept so that
    /// unchanged state skips the rebuild.
    /// </summary>
    IReadOnlyList<KnowledgeBase>? shownBases;
    (string Query, BasesSort Sort) shownBy;

    internal KnowledgeBasesModel(
        KnowledgeServices services,
        KnowledgeNoticeCenter notices,
        KnowledgeLifetime lifetime,
        Func<IKnowledgeFilePanels> panels)
    {
        this.services = services;
        this.notices = notices;
        this.lifetime = lifetime;
        this.panels = panels;
        RetryCommand = new Command(() => LoadAsync());
    }

    public LoadPhase Phase => phase;

    public IReadOnlyList<KnowledgeBase> Bases => bases;

    public string Query
    {
        get => query;
        set
        {
            // Assigning the same text skips the rebuild and the notification.
            if (query == value) return;
            query = value;
            Changed();
        }
    }

    public BasesSort Sort => sort;

    public BasesSheet? Sheet
    {
        get => sheet;
        set
        {
            // Even reassigning the same sheet clears any shown error and notifies.
            sheet = value;
            sheetError = null;
            Changed();
        }
    }

    public string? SheetError => sheetError;

    public bool IsSaving => isSaving;

    public KnowledgeBaseFilesModel? Opened => opened;

    /// <summary>
    /// Affects AllowedExtensions only for files models opened afterwards; an already opened model
    /// keeps the list it was given.
    /// </summary>
    internal bool IsRichUploadEnabled
    {
        get => isRichUploadEnabled;
        set
        {
            isRichUploadEnabled = value;
            Changed();
        }
    }

    public IReadOnlyList<KnowledgeBase> VisibleBases
    {
        get
        {
            // The needle is trimmed and lowercased, and an empty needle keeps every base. Example:
            // the query " Docs " becomes "docs" and matches the name "My DOCS".
            var needle = query.Trim().ToLowerInvariant();
            var rows = needle.Length == 0
                ? bases
                : bases.Where(item =>
                    item.Name.ToLowerInvariant().Contains(needle, StringComparison.Ordinal) ||
                    item.Description.ToLowerInvariant().Contains(needle, StringComparison.Ordinal)).ToList();
            // The result is always a new list, so sorting never reorders the stored bases.
            var ordered = rows.ToList();
            // Missing creation dates count as the minimum value, so they come first when
            // ascending. Equal keys fall back to an ordinal Id comparison that the direction does
            // not reverse, which keeps the order deterministic between rebuilds.
            ordered.Sort((a, b) =>
            {
                var result = sort.Column == BasesSortColumn.Created
                    ? (a.CreatedAt ?? DateTimeOffset.MinValue).CompareTo(b.CreatedAt ?? DateTimeOffset.MinValue)
                    : RagTree.CompareNames(a.Name, b.Name);
                if (result == 0) return string.CompareOrdinal(a.Id, b.Id);
                return sort.Ascending ? result : -result;
            });
            return ordered;
        }
    }

    public IReadOnlyList<string> AllowedExtensions
    {
        get
        {
            if (!isRichUploadEnabled) return FileFormat.KnowledgeBaseExtensions;
            return FileFormat.KnowledgeBaseExtensions.Concat(FileFormat.KnowledgeBaseRichExtensions).ToArray();
        }
    }

    public bool IsWaiting => phase.IsWaiting;

    public bool IsFailed => phase.IsFailed;

    public string? FailureText => phase.Message;

    public IReadOnlyList<object> TableRows => tableRows;

    /// <summary>
    /// The header counts as a row, so the row count is zero exactly when no base is visible.
    /// </summary>
    public bool ShowsTable => phase.IsLoaded && tableRows.Count > 0;

    public bool ShowsEmpty => phase.IsLoaded && tableRows.Count == 0 && query.Trim().Length == 0;

    /// <summary>
    /// An empty result is reported as nothing found only when the trimmed query is non-empty;
    /// otherwise it counts as an empty collection.
    /// </summary>
    public bool ShowsNothingFound => phase.IsLoaded && tableRows.Count == 0 && query.Trim().Length > 0;

    public Command RetryCommand { get; }

    public object? SheetContent => sheetContent;

    /// <summary>
    /// Rows and the sheet are rebuilt before the notification, so listeners always read consistent
    /// state.
    /// </summary>
    void Changed()
    {
        RebuildRows();
        RebuildSheet();
        Raise("");
    }

    void RebuildRows()
    {
        // Loads assign a new list, so the reference comparison detects fresh data. Passing the
        // same instance to Show with the same query and sort keeps the old rows.
        if (ReferenceEquals(shownBases, bases) && shownBy == (query, sort)) return;
        shownBases = bases;
        shownBy = (query, sort);
        var items = VisibleBases;
        // When no base is visible, no header is produced either.
        tableRows = items.Count == 0
            ? Array.Empty<object>()
            : new List<object>
            {
                new BasesTableHeader(
                    Order(BasesSortColumn.Name),
                    Order(BasesSortColumn.Created),
                    new Command(() => ToggleSort(BasesSortColumn.Name)),
                    new Command(() => ToggleSort(BasesSortColumn.Created))),
                }.Concat(items.Select(item => (object)new BaseRow(item, this))).ToList();
    }

    ColumnOrder Order(BasesSortColumn column)
    {
        if (sort.Column != column) return ColumnOrder.None;
        return sort.Ascending ? ColumnOrder.Ascending : ColumnOrder.Descending;
    }

    /// <summary>
    /// A Create sheet reuses its NewBaseSheet. A Delete sheet reuses its ConfirmSheet only when the
    /// key matches, so a delete for another base builds a new one. The ConfirmSheet's lambdas read
    /// sheetError and isSaving live on each refresh.
    /// </summary>
    void RebuildSheet()
    {
        switch (sheet)
        {
            case null:
                sheetContent = null;
                return;
            case BasesSheet.Create:
                if (sheetContent is not NewBaseSheet)
                {
                    sheetContent = new NewBaseSheet(this);
                }

                ((NewBaseSheet)sheetContent).Refresh();
                return;
            case BasesSheet.Delete delete:
                if (sheetContent is not ConfirmSheet { Key: var key } || key != delete.Id)
                {
                    sheetContent = new ConfirmSheet("Удаление базы знаний",
                                                    "Удалить «" + delete.Base.Name + "»? Все файлы будут потеряны.",
                                                    () => sheetError,
                                                    () => isSaving,
                                                    () => Sheet = null,
                                                    () => ConfirmDeleteAsync()) { Key = delete.Id };
                }

                ((ConfirmSheet)sheetContent).Refresh();
                return;
        }
    }

    /// <summary>
    /// The phase switches to Loading only on the first load, so a reload keeps the current table
    /// visible. A failure after a successful load is posted as a notice and keeps the old data.
    /// </summary>
    public async Task LoadAsync()
    {
        generation++;
        var request = generation;
        var wasLoaded = phase.IsLoaded;
        if (!wasLoaded)
        {
            phase = LoadPhase.Loading;
            Changed();
        }

        try
        {
            var loaded = await services.Bases.ListAsync(lifetime.Token);
            // The result is dropped if the lifetime has ended or a newer load has started.
            if (lifetime.IsClosed || request != generation) return;
            bases = loaded;
            phase = LoadPhase.Loaded;
            Changed();
        }
        catch (Exception error)
        {
            // Cancellation, a stale request or a closed lifetime ends the load silently, without a
            // notice or a Failed phase.
            if (lifetime.IsClosed || request != generation
                || KnowledgeErrorText.IsCancellation(error)) return;
            var message = KnowledgeErrorText.Describe(error, "Не удалось загрузить базы знаний");
            if (wasLoaded)
            {
                notices.Post(KnowledgeNoticeKind.Failure, message);
                return;
            }
            phase = LoadPhase.Failed(message);
            Changed();
        }
    }

    public void ToggleSort(BasesSortColumn column)
    {
        // Clicking the current column flips its direction. A new column starts ascending for Name
        // and descending for Created. Example: Created descending, then Created gives ascending,
        // then Name gives Name ascending.
        sort = sort.Column == column
            ? new BasesSort(column, !sort.Ascending)
            : new BasesSort(column, column == BasesSortColumn.Name);
        Changed();
    }

    public async Task<bool> CreateAsync(string name, string description)
    {
        var trimmed = name.Trim();
        // Returns false without any request if the create sheet is not open or the trimmed name is
        // empty.
        if (sheet is not BasesSheet.Create || trimmed.Length == 0) return false;
        return await SaveAsync(
            "Ошибка при создании",
            "База знаний создана",
            () => services.Bases.CreateAsync(trimmed, description.Trim(), lifetime.Token));
    }

    public async Task ConfirmDeleteAsync()
    {
        // The base to delete is read from the sheet that is open at the moment of confirmation.
        if (sheet is not BasesSheet.Delete { Base: var target }) return;
        await SaveAsync(
            "Ошибка при удалении",
            "База знаний удалена",
            () => services.Bases.DeleteAsync(target.Id, lifetime.Token));
    }

    /// <summary>
    /// Runs one save at a time and records which sheet started it. An error is shown on that sheet
    /// only if it is still open; otherwise it goes to a notice. On success the sheet is closed and
    /// the list is reloaded before true is returned. If the lifetime has closed, the method returns
    /// false without resetting isSaving.
    /// </summary>
    async Task<bool> SaveAsync(string failure, string success, Func<Task> action)
    {
        if (isSaving) return false;
        isSaving = true;
        sheetError = null;
        Changed();
        var openedSheet = sheet?.Id;
        try
        {
            await action();
        }
        catch (Exception error)
        {
            if (lifetime.IsClosed) return false;
            isSaving = false;
            if (KnowledgeErrorText.IsCancellation(error))
            {
                Changed();
                return false;
            }
            var message = KnowledgeErrorText.Describe(error, failure);
            if (sheet?.Id == openedSheet) sheetError = message;
            else notices.Post(KnowledgeNoticeKind.Failure, message);
            Changed();
            return false;
        }
        if (lifetime.IsClosed) return false;
        isSaving = false;
        notices.Post(KnowledgeNoticeKind.Success, success);
        if (sheet?.Id == openedSheet) sheet = null;
        Changed();
        await LoadAsync();
        return true;
    }

    /// <summary>
    /// Any previous files model is disposed first. The new model gets the current allowed
    /// extensions and a back command that returns to the list. Changed runs before loading so the
    /// files view appears while it loads.
    /// </summary>
    public async Task OpenAsync(KnowledgeBase @base)
    {
        opened?.Dispose();
        var model = new KnowledgeBaseFilesModel(@base, services, notices, AllowedExtensions, lifetime, panels)
        {
            BackCommand = new Command(() => CloseBaseAsync()),
        };
        opened = model;
        Changed();
        await model.LoadAsync();
    }

    /// <summary>
    /// Does nothing when no base is open; otherwise disposes it and reloads the list, since files
    /// may have changed.
    /// </summary>
    public async Task CloseBaseAsync()
    {
        if (opened is null) return;
        opened.Dispose();
        opened = null;
        Changed();
        await LoadAsync();
    }

    /// <summary>
    /// Disposes the open files model without clearing it or notifying.
    /// </summary>
    internal void Close() => opened?.Dispose();

    /// <summary>
    /// Sets data directly without calling the services. The phase defaults to Loaded.
    /// </summary>
    internal void Show(IReadOnlyList<KnowledgeBase> shown, LoadPhase? shownPhase = null)
    {
        bases = shown;
        phase = shownPhase ?? LoadPhase.Loaded;
        Changed();
    }

    internal void Show(KnowledgeBaseFilesModel? shown)
    {
        // An existing back command is kept; only a missing one is set to return to the list.
        if (shown is not null) shown.BackCommand ??= new Command(() => CloseBaseAsync());
        opened = shown;
        Changed();
    }

    /// <summary>
    /// Builds a files model with the given extensions without making it the opened one.
    /// </summary>
    internal KnowledgeBaseFilesModel FilesModel(KnowledgeBase @base, IReadOnlyList<string> extensions) =>
        new(@base, services, notices, extensions, lifetime, panels);
}
