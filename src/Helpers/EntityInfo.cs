/*
 * Wraps any object and reads or writes its public properties by name through reflection, always
 * against the object's runtime type. A type counts as an entity when it has an ID property;
 * without one it is a value object. ID is read through Convert.ToInt64, and IsNew treats an ID of
 * 0 as not yet stored. BindParentReference writes the wrapped object into the properties of a
 * child that point back to the wrapped object's type.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Dorm.Maps;
using System.Data;

namespace Dorm.Helpers
{
    public class EntityInfo
    {

        private readonly object _entity;

        public EntityInfo(object entity)
        {
            _entity = entity;
        }

        public Int64 ID
        {
            // Convert.ToInt64 lets ID be declared as int, long or another convertible type; an int
            // 7 comes back as 7L.
            get { return Convert.ToInt64(GetValue("ID")); }
            set { SetValue("ID", value);}
        }

        public object InnerEntity { get { return _entity; } }
        public Type EntityType { get { return _entity.GetType(); } }
        public string TypeName { get { return _entity.GetType().Name; } }

        public bool IsEntity()
        {
            return HasProperty("ID");
        }

        public bool IsValueObject()
        {
            return !IsEntity();
        }

        public static bool IsValueObject(Type type)
        {
            // Works on a type rather than an instance, so it can be asked before any object
            // exists.
            return type.GetProperty("ID") == null;
        }

        public bool IsValueObject(string propertyName)
        {
            // Judges by the runtime type of the value the property holds right now, not by the
            // property's declared type.
            return IsValueObject(GetValue(propertyName).GetType());
        }
        
        public bool HasProperty(string propertyName)
        {
            return _entity.GetType().GetProperty(propertyName) != null;
        }

        public object GetValue(string propertyName)
        {
            return _entity.GetType().GetProperty(propertyName).GetValue(_entity, null);
        }

        public void SetValue(string propertyName, object value)
        {
            _entity.GetType().GetProperty(propertyName).SetValue(_entity, value, null);
        }

        public bool IsListReferenceType(string propertyName)
        {
            
            var propertyType = _entity.GetType().GetProperty(propertyName).PropertyType;
            // The property type itself is added to its interfaces, so a property declared as
            // IList<Order> matches, and so does one declared as List<Order>.
            foreach (Type interfaceType in propertyType.GetInterfaces().Concat(new[] { propertyType }))
            {
                if (interfaceType.IsGenericType && interfaceType.GetGenericTypeDefinition() == typeof(IList<>))
                    return true;
            }
            return false;
        }

        public Type GetSingleType(string listPropertyName)
        {
            var listPropertyType = _entity.GetType().GetProperty(listPropertyName).PropertyType;
            // Returns the first generic argument of the declared type, so both List<Order> and
            // IList<Order> give Order.
            return listPropertyType.GetGenericArguments()[0];
        }

        internal bool IsNew()
        {
            return ID == 0;
        }


        public void BindParentReference(object child)
        {
            // Self-referencing case: when the child has the wrapped type's name, the mapped
            // Reference property of that type receives the wrapped object.
            if(child.GetType().Name == TypeName)
            {
                var mappedProperties = MapLocator.GetMap(child.GetType());
                var parentPropertyName = mappedProperties.Where(
                    c => c.MappingType == MappedProperty.MappingTypes.Reference &&
                        c.PropertyType == child.GetType()).FirstOrDefault().PropertyName;
                var parentPropertyInfo = child.GetType().GetProperty(parentPropertyName);
                if (parentPropertyInfo != null)
                    parentPropertyInfo.SetValue(child, _entity, null);
            }
            // por si la relación está modelada al revés i.e Factura tiene una propiedad Cliente, se le manda un Cliente
           foreach (var propertyInfo in child.GetType().GetProperties())
            {
                // Needs an exact type match, so properties typed as a base or derived type are
                // left alone; in the self-referencing case a property may be set twice with the
                // same value.
                if (propertyInfo.PropertyType == _entity.GetType())
                    propertyInfo.SetValue(child, _entity, null);
            }

        }
    }
}
