/*
 * Defines the callbacks each view implements. Register gives it the controller and the scene; the
 * others carry frame jumps, new frames, selections, filter and range changes, device changes, new
 * entity types and the loss of a live connection.
 */
using StreamingVisualize.Controller;
using StreamingVisualize.Model;

namespace StreamingVisualize.View
{
    /// <summary>
    /// A view of a scene. MainController tells every registered view of changes.
    /// </summary>
    public interface IViewController
    {
        void SetToFrame(int frameNumber);
        void OnDeviceChanged(int deviceIndex, Device device);
        void OnSelectStreamable(Streamable streamable);
        void ClientInfoUpdated();
        void OnNewFrame(int frameNumber);
        void OnNewEntityType(int entityTypeId, EntityType type);
        void OnConnectionLost();
        void Register(MainController controller, Scene scene);
        void OnFilterChanged();
        void OnFrameRangeChanged(int firstFrame, int lastFrame);
        void OnSelectEntity(Entity entity);
    }
}
