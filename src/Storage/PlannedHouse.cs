/*
 * Plain house placement data; KeyId is Id prefixed with "house.".
 */
namespace Storage
{
    public sealed class PlannedHouse
    {
        public string Id;
        public string KeyId => "house." + Id;
        public string Role;
        public string Label;
        public float X, Y;
        public float Radius = 3.5f;
    }
}
