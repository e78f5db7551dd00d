/*
 * Holds a Markdown table as a record of header cells, per-column alignments and rows of cell
 * strings, each stored as a ValueList built in the constructor and exposed as read-only lists.
 */
using System.Collections.Generic;

namespace Zenvivia.Core.Chat;

public sealed record MarkdownTable {
    private readonly ValueList<string> header;
    private readonly ValueList<MarkdownAlignment> alignments;
    private readonly ValueList<ValueList<string>> rows;

    public MarkdownTable(IReadOnlyList<string> header, IReadOnlyList<MarkdownAlignment> alignments, IReadOnlyList<IReadOnlyList<string>> rows) {
        this.header = ValueList.From(header);
        this.alignments = ValueList.From(alignments);
        // Rows are a list of lists, so they go through ValueList.Nested instead of From.
        this.rows = ValueList.Nested(rows);
    }

    public IReadOnlyList<string> Header => header;

    public IReadOnlyList<MarkdownAlignment> Alignments => alignments;

    public IReadOnlyList<IReadOnlyList<string>> Rows => rows;
}
