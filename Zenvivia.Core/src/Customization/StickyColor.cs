namespace Zenvivia.Core.Customization;

/// <summary>A sticky note's colour on the workflow canvas; Yellow is the default.</summary>
public enum StickyColor
{
    Yellow,
    Rose,
    Peach,
    Mint,
    Blue,
    Lilac,
}
