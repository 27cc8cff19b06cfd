/*
 * Contract for a map that exposes its MappedProperty list, readable and replaceable.
 */
using System.Collections.Generic;

namespace Dorm.Maps
{
    public interface IEntityMap
    {
        List<MappedProperty> MappedProperties { get; set; }
    }
}
