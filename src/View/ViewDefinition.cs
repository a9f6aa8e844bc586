using System;
using System.Windows.Forms;

namespace StreamingVisualize.View
{
    /// <summary>
    /// The kinds of view a pane of the layout can show. The index of a definition is its view
    /// type.
    /// </summary>
    public class ViewDefinition
    {
        private static ViewDefinition[] Definitions =
        {
            new ViewDefinition { Name = "Timeline", CreateViewCb = () => new StreamingTimeline() },
            new ViewDefinition { Name = "Entities", CreateViewCb = () => new EntityView() },
            new ViewDefinition { Name = "Dependencies", CreateViewCb = () => new DependencyView() },
        };

        public string Name;
        public Func<Control> CreateViewCb;

        public static int ViewTypeCount
        {
            get { return Definitions.Length; }
        }

        public static ViewDefinition GetDefinition(int viewType)
        {
            return Definitions[viewType];
        }
    }
}
