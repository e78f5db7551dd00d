using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Customization
{
    /// <summary>One selectable node definition, built in or exposed by the server.</summary>
    public sealed record WorkflowLibraryNode(string Id, string Kind, string Title)
    {
        /// <summary>Identifier shared by the native branching nodes.</summary>
        public const string BranchId = "builtin:branch";

        /// <summary>
        /// Starts as an empty object, so a definition built without Config still has a
        /// configuration object to copy.
        /// </summary>
        private readonly JsonContent config = new(new JsonObject());

        /// <summary>The configuration copied into a new node.</summary>
        public JsonNode Config
        {
            get => config.Node;
            // A null value is replaced with an empty object, which is what a library entry without
            // a "config" key ends up with.
            init => config = new JsonContent(value ?? new JsonObject());
        }

        /// <summary>Whether the definition came from the built-in library.</summary>
        public bool IsPreset { get; init; }

        /// <summary>Restore a definition from the library response.</summary>
        public static WorkflowLibraryNode? FromJson(JsonNode? json)
        {
            var id = JsonSupport.Identifier(Json.At(json, "id"));
            var kind = JsonSupport.NonBlank(Json.At(json, "kind"));
            // Entries lacking an id or a kind are dropped, but a missing title becomes an empty
            // string.
            return id is not null && kind is not null ? new(id, kind, Json.Str(Json.At(json, "title")) ?? "")
            {
                // An absent "config" reaches the init accessor as null and becomes an empty
                // object.
                Config = Json.At(json, "config"),
                IsPreset = Json.Bool(Json.At(json, "preset")) == true
            } : null;
        }

        /// <summary>The built-in branching node, with its first rule group.</summary>
        public static WorkflowLibraryNode Branch() => new(BranchId, "condition", "Ветвление")
        {
            Config = new JsonObject
            {
                ["branches"] = new JsonArray(new JsonObject
                {
                    ["id"] = WorkflowGraph.NewId(), ["label"] = "Условие 1", ["join"] = "and",
                    ["rules"] = new JsonArray()
                })
            },
            IsPreset = true
        };

        /// <summary>The plain-language instruction shown by preset nodes.</summary>
        public string Instruction => Json.Str(Json.At(Config, "instruction")) ?? "";

        /// <summary>The short description of the definition.</summary>
        public string Summary =>
            Id == BranchId ? "Выбирает следующую ветку по условию." : Instruction;

        /// <summary>A fresh node carrying this definition's configuration.</summary>
        public WorkflowNode MakeNode(string? id = null)
        {
            var node = new JsonObject
            {
                ["id"] = id ?? WorkflowGraph.NewId(), ["kind"] = Kind, ["title"] = Title,
                ["config"] = Id == BranchId ? JsonSupport.Copy(Branch().Config) : JsonSupport.Copy(Config)
            };
            // Only built-in presets get a library reference; the branch node and server
            // definitions never carry "library_node_id".
            if (IsPreset && Id != BranchId) node["library_node_id"] = Id;
            return new(node);
        }
    }

    /// <summary>A bounded undo and redo history of graph revisions.</summary>
    public sealed class GraphHistory
    {
        /// <summary>The greatest number of remembered revisions.</summary>
        public const int Limit = 80;

        private readonly List<WorkflowGraph> past = [];
        private readonly List<WorkflowGraph> future = [];

        /// <summary>The earlier revisions, oldest first.</summary>
        public IReadOnlyList<WorkflowGraph> Past => past;

        /// <summary>The later revisions, soonest first.</summary>
        public IReadOnlyList<WorkflowGraph> Future => future;

        /// <summary>Whether an earlier revision exists.</summary>
        public bool CanUndo => past.Count > 0;

        /// <summary>Whether a later revision exists.</summary>
        public bool CanRedo => future.Count > 0;

        /// <summary>Whether there is nothing to undo or redo.</summary>
        public bool IsEmpty => past.Count == 0 && future.Count == 0;

        /// <summary>Remember <paramref name="previous"/> before a change, starting a new branch.</summary>
        public void Record(WorkflowGraph previous)
        {
            // Record keeps past at no more than Limit entries, and Undo and Redo only move entries
            // between the two lists, so past never grows beyond Limit.
            past.Add(previous);
            // Drops the oldest entries; with Limit 80, an 81st record removes past[0] and keeps
            // the 80 newest.
            if (past.Count > Limit) past.RemoveRange(0, past.Count - Limit);
            // Any change after an undo starts a new branch, so the redo list is discarded.
            future.Clear();
        }

        /// <summary>The revision before the current one, redeemable later, or <c>null</c>.</summary>
        public WorkflowGraph? Undo(WorkflowGraph current)
        {
            // With nothing to undo, both lists stay unchanged and the caller keeps its current
            // revision.
            if (past.Count == 0) return null;
            var previous = past[^1];
            past.RemoveAt(past.Count - 1);
            // The current revision becomes the next redo target, so Undo followed by Redo returns
            // it.
            future.Add(current);
            return previous;
        }

        /// <summary>The revision after the current one, or <c>null</c>.</summary>
        public WorkflowGraph? Redo(WorkflowGraph current)
        {
            if (future.Count == 0) return null;
            var next = future[^1];
            future.RemoveAt(future.Count - 1);
            // Redo pushes the current revision back onto past without trimming, which the bound
            // kept by Record already covers.
            past.Add(current);
            return next;
        }

        /// <summary>Forget every revision, as when a new scenario opens.</summary>
        public void Reset()
        {
            past.Clear();
            future.Clear();
        }

        /// <summary>An independent copy of the history.</summary>
        public GraphHistory Copy()
        {
            var copy = new GraphHistory();
            // Only the lists are new, so later Record, Undo or Redo calls on either history leave
            // the other unchanged.
            copy.past.AddRange(past);
            copy.future.AddRange(future);
            return copy;
        }
    }

    /// <summary>Metadata about one stored scenario.</summary>
    public sealed record WorkflowScenario(string Id, string Name)
    {
        /// <summary>The display names of the scenario statuses.</summary>
        public static IReadOnlyDictionary<string, string> StatusLabels { get; } =
            new Dictionary<string, string>
            {
                ["active"] = "Текущая", ["draft"] = "Черновик", ["published"] = "Опубликована",
                ["archived"] = "Архивная", ["retired"] = "Устаревшая"
            };

        /// <summary>The account that owns the scenario.</summary>
        public string OwnerId { get; init; } = "";

        /// <summary>The free-form description.</summary>
        public string Description { get; init; } = "";

        /// <summary>Who may see it: personal, organization or public.</summary>
        public string Visibility { get; init; } = "personal";

        /// <summary>When it was created.</summary>
        public DateTimeOffset? CreatedAt { get; init; }

        /// <summary>When it was archived, if it was.</summary>
        public DateTimeOffset? ArchivedAt { get; init; }

        /// <summary>The lifecycle stage: active, draft, published, archived or retired.</summary>
        public string Status { get; init; } = "draft";

        /// <summary>Whether the current account may publish it.</summary>
        public bool? CanPublish { get; init; }

        /// <summary>The server's judgement of what the current account may do.</summary>
        public string AccessLevel { get; init; } = "owner";

        /// <summary>Restore a scenario from a list entry or a scenario payload.</summary>
        public static WorkflowScenario? FromJson(JsonNode? json)
        {
            var id = JsonSupport.Identifier(Json.At(json, "id"));
            return id is null ? null : new(id, Json.Str(Json.At(json, "name")) ?? "")
            {
                OwnerId = JsonSupport.Identifier(Json.At(json, "user_id")) ?? "",
                Description = Json.Str(Json.At(json, "description")) ?? "",
                Visibility = Json.Str(Json.At(json, "visibility")) ?? "",
                CreatedAt = JsonSupport.Timestamp(Json.At(json, "created_at")),
                ArchivedAt = JsonSupport.Timestamp(Json.At(json, "archived_at")),
                Status = JsonSupport.NonBlank(Json.At(json, "status")),
                CanPublish = Json.Bool(Json.At(json, "can_publish")),
                AccessLevel = JsonSupport.NonBlank(Json.At(json, "access_level"))
            };
        }

        /// <summary>Whether the scenario is already available across accounts.</summary>
        public bool IsPublished => Status == "published";

        /// <summary>Whether <paramref name="userId"/> may change it.</summary>
        public bool CanManage(string userId) =>
            Status != "archived" && (AccessLevel is "owner" or "editor"
                || (AccessLevel is null && !string.IsNullOrEmpty(userId) && OwnerId == userId));

        /// <summary>Whether the scenario is shown under the given visibility filter.</summary>
        public bool Matches(string visibilityFilter)
            => visibilityFilter == "all" || Visibility == visibilityFilter
                || (visibilityFilter == "private" && Visibility == "personal");

        /// <summary>The Russian display name of the visibility.</summary>
        public string VisibilityLabel =>
            Visibility switch
            {
                "private" or "personal" => "Только мне",
                "organization" => "Организация",
                "public" => "Общедоступный",
                _ => Visibility
            };

        /// <summary>The display name of a lifecycle status, as shown in the interface.</summary>
        public static string StatusLabel(string status) =>
            StatusLabels.GetValueOrDefault(status, status);
    }

    /// <summary>A value record that keeps its original wire representation verbatim.</summary>
    public abstract record RawRecord
    {
        /// <summary>The original representation.</summary>
        public JsonNode? Raw { get => raw.Node; protected init => raw = new JsonContent(value); }

        /// <summary>
        /// Property setters in derived records replace this through Raw, so each initializer builds
        /// on the representation left by the one before it.
        /// </summary>
        private readonly JsonContent raw;

        /// <summary>Keeps <paramref name="raw"/> as the representation.</summary>
        protected RawRecord(JsonNode? raw) => this.raw = new JsonContent(raw);

        /// <summary>A copy whose original representation carries <paramref name="value"/>.</summary>
        protected JsonNode? With(string key, JsonNode? value) => JsonSupport.Setting(Raw, key, value);

        /// <summary>A copy whose original representation carries <paramref name="value"/>.</summary>
        protected JsonNode? With(string key, string value) => With(key, JsonValue.Create(value));

        /// <summary>A copy whose original representation carries <paramref name="value"/>.</summary>
        protected JsonNode? With(string key, bool value) => With(key, JsonValue.Create(value));

        /// <summary>A copy whose original representation carries <paramref name="value"/>.</summary>
        protected JsonNode? With(string key, double value) => With(key, JsonValue.Create(value));

        /// <inheritdoc/>
        public sealed override string ToString() =>
            Raw?.ToJsonString() ?? "null";

        /// <summary>Add the type's own members, listing the original representation ahead of them.</summary>
        protected virtual bool PrintMembers(StringBuilder builder)
        {
            // ToString is sealed to return the raw JSON, so this text does not show up in ToString
            // output.
            builder.Append("Raw = ").Append(Raw);
            return true;
        }
    }

    /// <summary>One preparatory step; unknown fields are carried through unchanged.</summary>
    public sealed record WorkflowStep : RawRecord
    {
        /// <summary>Wraps <paramref name="raw"/> as the step's representation.</summary>
        public WorkflowStep(JsonNode? raw) : base(raw)
        {
        }

        /// <summary>The schema classification names and their display titles.</summary>
        public static IReadOnlyList<(string Value, string Title)> TypeLabels { get; } =
        [
            ("research", "Поиск"), ("analysis", "Анализ"), ("document", "Документ"),
            ("media", "Медиа"), ("code", "Код"), ("action", "Действие"), ("other", "Шаг")
        ];

        /// <summary>The identifier.</summary>
        public string Id => JsonSupport.Identifier(Json.At(Raw, "id")) ?? "";

        /// <summary>The title; an empty value is preserved.</summary>
        public string Title
        {
            get => Json.Str(Json.At(Raw, "title")) ?? "";
            // Assigning in an initializer or a with-expression writes the key into Raw. An empty
            // string is stored as it is, not removed.
            init => Raw = With("title", value);
        }

        /// <summary>The identifier when the title is blank.</summary>
        public string DisplayTitle => Title.Trim().Length == 0 ? Id : Title;

        /// <summary>The schema classification.</summary>
        public string Type
        {
            // A missing or blank type reads as "other", while the init accessor stores whatever
            // value it is given.
            get => JsonSupport.NonBlank(Json.At(Raw, "type")) ?? "other";
            init => Raw = With("type", value);
        }

        /// <summary>The action carried out for the user.</summary>
        public string Prompt
        {
            get => Json.Str(Json.At(Raw, "prompt")) ?? "";
            init => Raw = With("prompt", value);
        }

        /// <summary>The expected result of the action.</summary>
        public string Formulation
        {
            get => Json.Str(Json.At(Raw, "formulation")) ?? "";
            init => Raw = With("formulation", value);
        }

        /// <summary>The identifiers of the steps that must finish first.</summary>
        public IReadOnlyList<string> DependsOn
        {
            // A missing or unreadable list reads as empty; assigning writes the whole list back
            // under the same key.
            get => JsonSupport.Strings(Json.At(Raw, "depends_on")) ?? [];
            init => Raw = With("depends_on", JsonSupport.ToJson(value));
        }

        /// <summary>The toolsets available while the step runs.</summary>
        public IReadOnlyList<string> Toolsets
        {
            get => JsonSupport.Strings(Json.At(Raw, "toolsets")) ?? [];
            init => Raw = With("toolsets", JsonSupport.ToJson(value));
        }

        /// <summary>The selected skill; <c>null</c> removes the stored value.</summary>
        public string? SkillId
        {
            get => JsonSupport.NonBlank(Json.At(Raw, "skill_id"));
            // Null goes through SettingNull rather than With; on reading, a null and a blank value
            // both give null.
            init => Raw = value is null ? JsonSupport.SettingNull(Raw, "skill_id") : With("skill_id", value);
        }

        /// <summary>Plugins that should be activated before the step runs.</summary>
        public IReadOnlyList<string> Plugins
        {
            get => JsonSupport.Strings(Json.At(Raw, "plugins")) ?? [];
            init => Raw = With("plugins", JsonSupport.ToJson(value));
        }

        /// <summary>The Russian display name of the type.</summary>
        public string TypeLabel =>
            TypeLabels.FirstOrDefault(item => item.Value == Type).Title ?? "Шаг";

        /// <summary>The schema display name.</summary>
        public string SchemaLabel => Type switch
        {
            "input" => "Вход",
            "branch" => "Ветвление",
            "result" => "Итог",
            _ => TypeLabel
        };

        /// <inheritdoc/>
        protected override bool PrintMembers(StringBuilder builder)
        {
            // The base always returns true, so a separator always comes before this type's
            // members.
            if (base.PrintMembers(builder)) builder.Append(", ");
            builder.Append("Id = ").Append(Id).Append(", Title = ").Append(Title)
                .Append(", DisplayTitle = ").Append(DisplayTitle)
                .Append(", Type = ").Append(Type).Append(", Prompt = ").Append(Prompt)
                .Append(", Formulation = ").Append(Formulation)
                .Append(", DependsOn = ").Append(DependsOn)
                .Append(", Toolsets = ").Append(Toolsets)
                .Append(", SkillId = ").Append(SkillId).Append(", Plugins = ").Append(Plugins)
                .Append(", TypeLabel = ").Append(TypeLabel)
                .Append(", SchemaLabel = ").Append(SchemaLabel);
            return true;
        }
    }
}
