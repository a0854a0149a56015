using System.Windows;

namespace PdfStudioPro;

static partial class PdfEngine
{
 /// <summary>
 /// InlineParagraphs defaults to null despite the non-nullable type; check before use.
 /// </summary>
 sealed record FlowTextPage(Rect Area, string[] Lines, string EditableContent, InlineRow[] InlineRows, InlineParagraph[] InlineParagraphs=null!);
 /// <summary>
 /// Top is the item's vertical offset on the destination Page.
 /// </summary>
 sealed record FlowMove(FlowItem Item,int Page,double Top);
 sealed record FlowLayout(FlowTextPage[] Text,FlowMove[] Moves);
}
