using VideoOS.Platform.Client;

namespace AxisVideoDewarper.Client
{
	/// <summary>
	/// The view-item plug-in that VideoDewarpDefinition hands the Smart Client: it makes the manager of
	/// each dewarper view item.
	/// </summary>
	public class AxisDewarperViewItemPlugin : ViewItemPlugin
	{
		public override ViewItemManager GenerateViewItemManager()
		{
			return new AxisDewarperViewItemManager();
		}
	}
}
