using System.Windows;

namespace PdfStudioPro;

public partial class MainWindow : Window
{
}
