namespace Zenvivia.UI.Knowledge;

/// <summary>Столбец, по которому упорядочен список баз.</summary>
public enum BasesSortColumn { Name, Created }

/// <summary>Порядок списка баз: столбец и направление.</summary>
public readonly record struct BasesSort(BasesSortColumn Column, bool Ascending);

/// <summary>Как упорядочен столбец таблицы.</summary>
public enum ColumnOrder { None, Ascending, Descending }
