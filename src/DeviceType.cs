/*
 * Device kinds TV1 and TV2a, plus Unknown for anything else.
 */
namespace TView
{
    public enum DeviceType
    {
        TV1,
        TV2a,
        Unknown
    }
}
