namespace CydeVan.Forms;

/// <summary>The symbol a check box shows when checked.</summary>
public enum CheckBoxStyle
{
    Check,
    Circle,
    Cross,
    Diamond,
    Square,
}
