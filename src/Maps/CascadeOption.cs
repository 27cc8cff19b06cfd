/*
 * Fluent handle used while mapping; Cascade marks the wrapped mapped property for cascading.
 */
namespace Dorm.Maps
{
    public class CascadeOption
    {
        private MappedProperty _mappedProperty;
        public CascadeOption(MappedProperty mappedProperty)
        {
            _mappedProperty = mappedProperty;
        }

        public void Cascade()
        {
            _mappedProperty.Cascade = true;
        }
    }
}
