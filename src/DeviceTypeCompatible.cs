/*
 * Two device types count as compatible when they are equal, or when one is TV1 and the other TV2a,
 * in either order.
 */
namespace TView
{
    public class DeviceTypeCompatible
    {
        public static bool Test(DeviceType type1, DeviceType type2)
        {
            if (type1 == type2 ||
                type1 == DeviceType.TV1 && type2 == DeviceType.TV2a ||
                type1 == DeviceType.TV2a && type2 == DeviceType.TV1)
            {
                return true;
            }
            return false;
        }
    }
}
