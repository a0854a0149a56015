/*
 * Small records that hold a flow layout's text pages and the page and top offset for moved items.
 */
using System.Windows;

namespace PdfStudioPro;

static partial class PdfEngine
{
 sealed record FlowMove(FlowItem Item,int Page,double Top);
 sealed record FlowLayout(FlowTextPage[] Text,FlowMove[] Moves);
}
