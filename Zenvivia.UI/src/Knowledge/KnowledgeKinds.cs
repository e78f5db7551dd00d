namespace Zenvivia.UI.Knowledge;

/// <summary>Вид строки дерева коллекций.</summary>
public enum TreeRowKind { Collection, Document, Loading, Failed }

/// <summary>Кому выдаётся доступ к папке: людям или командам.</summary>
public enum AccessAudience { People, Teams }

/// <summary>Вид уведомления раздела.</summary>
public enum KnowledgeNoticeKind { Success, Failure }

/// <summary>Этап загрузки файла в базу.</summary>
public enum KnowledgeUploadStage { Uploading, Indexing, Failed }

/// <summary>Этап загрузки данных.</summary>
public enum LoadPhaseKind { Idle, Loading, Loaded, Failed }
