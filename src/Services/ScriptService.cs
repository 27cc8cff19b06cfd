/*
 * Concatenates the CREATE TABLE script of each type MapLocator finds, skipping those
 * EntityInfo.IsValueObject reports, such as the Address component.
 */
using System.Text;
using Dorm.Helpers;
using Dorm.Maps;
using Dorm.QueryObject;

namespace Dorm.Services
{
    /// <summary>
    ///     Scripts the tables of every mapped entity
    /// </summary>
    public class ScriptService
    {
        public string ScriptAll()
        {
            var script = new StringBuilder();
            foreach (var entityType in MapLocator.GetMappedTypes())
            {
                if (!EntityInfo.IsValueObject(entityType))
                    script.Append(new Create(entityType).ToString());
            }
            return script.ToString();
        }
    }
}
