/*
 * Keeps the MappedProperty it was made for in a private field.
 */
namespace Dorm.Maps
{
    public class MapOption
    {
        private MappedProperty _mappedProperty;
        public MapOption(MappedProperty mappedProperty)
        {
            _mappedProperty = mappedProperty;
        }
    }
}
