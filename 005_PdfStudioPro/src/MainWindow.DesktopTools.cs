namespace PdfStudioPro;

public partial class MainWindow
{
}
