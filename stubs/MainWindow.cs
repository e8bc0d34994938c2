// Stand-in for the Smart Client's main window, a WPF window (WPF is not on these machines).
namespace System.Windows
{
	public class Window
	{
	}

	public class Application
	{
		public static Application Current { get; } = new Application();

		public Window MainWindow { get; } = new Window();
	}
}
