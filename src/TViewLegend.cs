/*
 * ZedGraph Legend subclass that only calls the base constructor.
 */
using ZedGraph;

namespace TView
{
    public class TViewLegend : Legend
    {
        public TViewLegend() : base()
        {
        }
    }
}
