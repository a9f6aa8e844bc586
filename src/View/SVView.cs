/*
 * Base user control for views, where every IViewController callback, including Register, is an
 * empty virtual method, so a subclass that overrides none of them ignores every controller
 * notification.
 */
using System.Windows.Forms;
using StreamingVisualize.Model;
using StreamingVisualize.Controller;

namespace StreamingVisualize.View
{
	public class SVView : UserControl, IViewController
	{
		/* default implementation - lets views override only what's convenient*/
		public virtual void SetToFrame(int frameNumber) { }
		public virtual void OnDeviceChanged(int deviceIndex, Device device) { }
		public virtual void OnSelectStreamable(Streamable streamable) { }
		public virtual void ClientInfoUpdated() { }
		public virtual void OnNewFrame(int frameNumber) { }
		public virtual void OnNewEntityType(int entityTypeId, EntityType type) { }
		public virtual void OnConnectionLost() { }

		// called when connection is established
		public virtual void Register(MainController controller, Scene scene) { }
		public virtual void OnFilterChanged() { }
		public virtual void OnFrameRangeChanged(int firstFrame, int lastFrame) { }
		public virtual void OnSelectEntity(Entity entity) { }
	}
}
