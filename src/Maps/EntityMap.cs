/*
 * Builds the mapping for entity type T as a list of MappedProperty entries, one per call, in call
 * order. Each entry gets its name from a lambda, its type from reflection on T, and a mapping
 * kind. The option objects returned are given the same entry that was just added.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Dorm.Helpers;

namespace Dorm.Maps
{
    public class EntityMap<T> : IEntityMap
    {
        public List<MappedProperty> MappedProperties { get; set; }

        public EntityMap()
        {
            MappedProperties = new List<MappedProperty>();
        }

        /// <summary>
        /// Maps a plain column. The type is looked up on T by the parsed name, so the name must be
        /// a public property of T itself.
        /// </summary>
        public MapOption Map(Expression<Func<T, object>> propertyName)
        {
            var parsedPropertyName = LambdaParser.GetFieldName(propertyName);
            var prop = new MappedProperty
                {
                    PropertyName = parsedPropertyName,
                    PropertyType = typeof (T).GetProperty(parsedPropertyName).PropertyType,
                    MappingType = MappedProperty.MappingTypes.Simple,
                };
            MappedProperties.Add(prop);

            return new MapOption(prop);
        }

        /// <summary>
        /// Registers a component. Insert flattens the component's own mapped properties into this
        /// table, prefixed with this property's name.
        /// </summary>
        public void HasComponent(Expression<Func<T, object>> propertyName)
        {
            var parsedPropertyName = LambdaParser.GetFieldName(propertyName);
            var prop = new MappedProperty
            {
                PropertyName = parsedPropertyName,
                PropertyType = typeof(T).GetProperty(parsedPropertyName).PropertyType,
                MappingType = MappedProperty.MappingTypes.Component,
            };
            MappedProperties.Add(prop);

        }

        /// <summary>
        /// Registers a reference to another entity. Insert stores it in a column named after the
        /// property plus ID.
        /// </summary>
        public CascadeOption References(Expression<Func<T, object>> propertyName)
        {
            var parsedPropertyName = LambdaParser.GetFieldName(propertyName);
            var prop = new MappedProperty {
                PropertyName = parsedPropertyName,
                PropertyType = typeof (T).GetProperty(parsedPropertyName).PropertyType,
                MappingType = MappedProperty.MappingTypes.Reference,
            };
            MappedProperties.Add(prop);

            return new CascadeOption(prop);
        }

        /// <summary>
        /// For a collection the recorded type is its first generic argument, so a
        /// List&lt;Comment&gt; property is recorded as Comment, and the property type must be
        /// generic.
        /// </summary>
        public CascadeOption HasMany(Expression<Func<T, object>> propertyName)
        {
            var parsedPropertyName = LambdaParser.GetFieldName(propertyName);
            var prop = new MappedProperty {
                PropertyName = parsedPropertyName,
                PropertyType = typeof (T).GetProperty(parsedPropertyName).PropertyType.GetGenericArguments()[0],
                    MappingType = MappedProperty.MappingTypes.HasMany,
                };
            MappedProperties.Add(prop);

            return new CascadeOption(prop);
        }

        /// <summary>
        /// Uses the same element-type rule as HasMany. The save code links these rows through a
        /// join table named from both type names.
        /// </summary>
        public CascadeOption HasManyToMany(Expression<Func<T, object>> propertyName)
        {
            var parsedPropertyName = LambdaParser.GetFieldName(propertyName);
            var prop = new MappedProperty {
                PropertyName = parsedPropertyName,
                PropertyType = typeof (T).GetProperty(parsedPropertyName).PropertyType.GetGenericArguments()[0],
                    MappingType = MappedProperty.MappingTypes.HasManyToMany,
                };
            MappedProperties.Add(prop);

            return new CascadeOption(prop);
        }

    }
}
