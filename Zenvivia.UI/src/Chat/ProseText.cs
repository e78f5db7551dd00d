using System;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace Zenvivia.UI.Chat;

/// <summary>
/// Selectable text that shows one stretch of inline markdown (emphasis, code spans, links) as
/// styled runs, taking the code and link colours from the host's theme.
/// </summary>
public class ProseText : SelectableTextBlock
{
	protected override Type StyleKeyOverride => typeof(SelectableTextBlock);

	/// <summary>Replaces the text with the runs of <paramref name="markdown"/>.</summary>
	public void Show(string markdown, Control host)
	{
		var inlines = new InlineCollection();
		foreach (var part in InlineMarkdown.Parse(markdown))
		{
			var run = new Run(part.Text);
			if (part.Bold) run.FontWeight = FontWeight.SemiBold;
			if (part.Italic) run.FontStyle = FontStyle.Italic;
			if (part.Strike) run.TextDecorations = Avalonia.Media.TextDecorations.Strikethrough;
			if (part.Code)
			{
				run.FontFamily = new FontFamily("Menlo, Consolas, monospace");
				if (host.TryFindResource("Nk.Surface", host.ActualThemeVariant, out var surface) && surface is IBrush background)
					run.Background = background;
			}
			if (part.Link is not null)
			{
				run.TextDecorations = Avalonia.Media.TextDecorations.Underline;
				if (host.TryFindResource("Nk.Accent", host.ActualThemeVariant, out var accent) && accent is IBrush brush)
					run.Foreground = brush;
			}
			inlines.Add(run);
		}
		Inlines = inlines;
	}
}

public static class ProseTextLines
{
	/// <summary>Sets the extra space between wrapped lines and hands the text back.</summary>
	public static T SpacedLines<T>(this T text, double spacing) where T : TextBlock
	{
		text.LineSpacing = spacing;
		return text;
	}
}
