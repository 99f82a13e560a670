/*
 * Plain record of one found device: its category, model, port, name and id.
 */
namespace AlvoFen
{
    public class CategoryDeviceResult
    {
        public int Category;
        public int Model;
        public string ComPort;
        public string DeviceName;
        public string DeviceId;
    }
}
