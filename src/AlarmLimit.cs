/*
 * Declares a three-valued enumeration: HIGH, LOW and NEITHER.
 */
namespace TView
{
    public enum AlarmLimit
    {
        HIGH,
        LOW,
        NEITHER
    }
}
