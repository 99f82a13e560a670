/*
 * Plain record pairing a category and model with its Vid, Pid, name and serial prefix.
 */
namespace AlvoFen
{
    public class DeviceCategoryInfo
    {
        public int Category;
        public int Model;
        public int Vid;
        public int Pid;
        public string Name;
        public string SerialPrefix;
    }
}
