/*
 * Represents a Markdown list as a record. Each list holds items and an optional start number, and
 * each item holds its nested blocks and an optional checked flag. Both collections are wrapped
 * through ValueList.From in the constructors and exposed only as read-only lists.
 */
using System.Collections.Generic;

namespace Zenvivia.Core.Chat;

public sealed record MarkdownList {
    /// <summary>
    /// Record equality compares this private field, so whether two lists are equal depends on
    /// ValueList's own equality.
    /// </summary>
    private readonly ValueList<MarkdownList.Item> items;

    public MarkdownList(IReadOnlyList<MarkdownList.Item> items, int? start = null) {
        this.items = ValueList.From(items);
        Start = start;
    }

    public int? Start { get; init; }

    public IReadOnlyList<MarkdownList.Item> Items => items;

    public sealed record Item {
        private readonly ValueList<MarkdownBlock> blocks;

        public Item(IReadOnlyList<MarkdownBlock> blocks, bool? isChecked = null) {
            this.blocks = ValueList.From(blocks);
            Checked = isChecked;
        }

        public bool? Checked { get; init; }

        public IReadOnlyList<MarkdownBlock> Blocks => blocks;
    }
}
