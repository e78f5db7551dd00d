namespace Zenvivia.UI.Design;

/// <summary>The orb's two sizes. The numeric value is the side of the grid the dots are laid on.</summary>
public enum OrbSize
{
    Inline = 20,
    Block = 120,
}
