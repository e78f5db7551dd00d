/*
 * Models parsed Markdown as a closed set of block records, each nested inside MarkdownBlock; a
 * Quote holds further blocks, so quotes can nest.
 */
using System.Collections.Generic;

namespace Zenvivia.Core.Chat;

public abstract record MarkdownBlock
{
    /// <summary>
    /// Only the nested records can derive from this private constructor, so the cases listed here
    /// are every kind of block.
    /// </summary>
    private MarkdownBlock()
    {
    }

    public sealed record Heading(int Level, string Text) : MarkdownBlock;
    public sealed record Paragraph(string Text) : MarkdownBlock;
    public sealed record Code(string Language, string Text, bool Closed) : MarkdownBlock;
    public sealed record List(MarkdownList Value) : MarkdownBlock;
    public sealed record Quote : MarkdownBlock
    {
        private readonly ValueList<MarkdownBlock> blocks;

        public Quote(IReadOnlyList<MarkdownBlock> blocks)
        {
            // The caller's list is stored only after passing through ValueList.From.
            this.blocks = ValueList.From<MarkdownBlock>(blocks);
        }

        public IReadOnlyList<MarkdownBlock> Blocks => blocks;
    }
    public sealed record Table(MarkdownTable Value) : MarkdownBlock;
    public sealed record Math(string Text) : MarkdownBlock;
    public sealed record Rule : MarkdownBlock;
}
