namespace CydeVan.Text;

/// <summary>What a <see cref="LayoutBlock"/> is on its page.</summary>
public enum LayoutBlockKind
{
    Paragraph,
    Heading,
    ListItem,
    Table,
    Figure,
    Caption,
    Formula,
    Header,
    Footer,
    Artifact,
    Other,
}
