namespace AutoSearcher;

internal sealed partial class MainForm
{
}
