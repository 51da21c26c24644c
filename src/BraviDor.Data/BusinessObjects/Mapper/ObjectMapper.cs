/*
 * Map marks each source as mapped to its target before it visits any property, and one mapper
 * instance keeps this record for its whole life. MapProperty chooses one of three paths for each
 * value: fill a list, assign the value, or build a new object through MapToNew. MapToNew calls Map
 * again, so nested objects are mapped depth first. A second To on the same mapper reuses the
 * targets from earlier calls.
 */
using System.Collections;
using System.Reflection;
using BraviDor.Data.BusinessObjects.Mapper.TargetedMapping;
using BraviDor.Data.Types;

namespace BraviDor.Data.BusinessObjects.Mapper;

/// <summary>
/// Copies the public properties of one object onto the properties of another with the same name,
/// or the counterpart named by <see cref="MapToAttribute"/>. Lists are filled with mapped elements,
/// other objects are mapped into new instances; an object met twice maps to the same target.
/// A value that fits the target is assigned, unless it was mapped already (its target is) or is an
/// <see cref="AMVersion"/> (each target gets its own).
/// </summary>
public class ObjectMapper
{
    private readonly object _source;
    /// <summary>
    /// Keys are compared by reference, so two distinct source objects that compare equal still get
    /// targets of their own.
    /// </summary>
    private readonly Dictionary<object, object> _mappedObjects = new(ReferenceEqualityComparer.Instance);

    private ObjectMapper(object source)
    {
        _source = source;
    }

    public static ObjectMapper From(object source) => new(source);

    public void To(object target)
    {
        if (_source != null && target != null)
        {
            Map(_source, target);
        }
    }

    private void Map(object source, object target)
    {
        // The source is registered before its properties are visited, so a cycle that leads back
        // to it reuses this target and does not recurse forever.
        _mappedObjects[source] = target;
        // Indexers are skipped because GetValue and SetValue without index arguments would throw
        // on them.
        var targetProperties = target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetIndexParameters().Length == 0).ToList();

        foreach (var sourceProperty in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!sourceProperty.CanRead || sourceProperty.GetIndexParameters().Length > 0)
            {
                continue;
            }

            var counterpart = sourceProperty.GetCustomAttribute<MapToAttribute>()?.PropertyName;
            // The same name wins first, then the name that the source property's MapTo gives, then
            // a target property whose MapTo names the source property. For example, a source Title
            // marked MapTo("Name") fills Name when the target has no Title.
            var targetProperty = targetProperties.FirstOrDefault(p => p.Name == sourceProperty.Name)
                                 ?? targetProperties.FirstOrDefault(p => p.Name == counterpart)
                                 ?? targetProperties.FirstOrDefault(p => p.GetCustomAttribute<MapToAttribute>()?.PropertyName == sourceProperty.Name);
            if (targetProperty != null)
            {
                MapProperty(sourceProperty.GetValue(source), target, targetProperty);
            }
        }
    }

    private void MapProperty(object value, object target, PropertyInfo targetProperty)
    {
        var targetType = targetProperty.PropertyType;
        // A missing or non-public setter counts as read-only; such a list is filled in place, and
        // any other value is skipped.
        var canWrite = targetProperty.SetMethod?.IsPublic == true;

        // Strings are kept out of list handling. Arrays and types without IList<T> get no element
        // type, so they take the assignment path below.
        if (value is IEnumerable values && value is not string && GetElementType(targetType) is { } elementType)
        {
            var list = canWrite ? CreateList(targetType, elementType) : targetProperty.GetValue(target) as IList;
            // Clearing a target list that is the source list itself would empty the source before
            // it is read.
            if (list == null || ReferenceEquals(list, value))
            {
                return;
            }

            list.Clear();
            foreach (var item in values)
            {
                var element = MapElement(item, elementType);
                // A non-null item that cannot be mapped is dropped; a null item is kept as null.
                if (element != null || item == null)
                {
                    list.Add(element);
                }
            }

            if (canWrite)
            {
                targetProperty.SetValue(target, list);
            }

            return;
        }

        if (!canWrite)
        {
            return;
        }

        // Null is assigned only to reference types. A fitting value is assigned as it is unless it
        // is an AMVersion, or it has already been mapped to an object of the target type; in those
        // cases the else branch reuses that target or builds a new one.
        if (value == null
                ? !targetType.IsValueType
                : targetType.IsInstanceOfType(value) && value is not AMVersion && !targetType.IsInstanceOfType(_mappedObjects.GetValueOrDefault(value)))
        {
            targetProperty.SetValue(target, value);
        }
        else if (value != null && MapToNew(value, targetType) is { } mapped)
        {
            targetProperty.SetValue(target, mapped);
        }
    }

    private object MapElement(object item, Type elementType)
    {
        if (item == null)
        {
            return null;
        }

        var itemType = item.GetType();
        // Value types, strings, and items whose element type is abstract or object cannot or need
        // not be rebuilt, so they pass through when they fit.
        if ((itemType.IsValueType || itemType == typeof(string) || elementType.IsAbstract || elementType == typeof(object))
            && elementType.IsInstanceOfType(item))
        {
            return item;
        }

        return MapToNew(item, elementType);
    }

    private object MapToNew(object value, Type targetType)
    {
        // An earlier target is reused only when it fits this property's type.
        if (_mappedObjects.TryGetValue(value, out var mapped) && targetType.IsInstanceOfType(mapped))
        {
            return mapped;
        }

        // Null means the value cannot be rebuilt: no concrete class to create, a value type on
        // either side, or no parameterless constructor.
        if (targetType.IsAbstract || targetType.IsValueType || targetType == typeof(string) || value.GetType().IsValueType
            || targetType.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes) == null)
        {
            return null;
        }

        var target = Activator.CreateInstance(targetType, true);
        Map(value, target);
        return target;
    }

    private static IList CreateList(Type listType, Type elementType) =>
        (IList)Activator.CreateInstance(listType.IsInterface ? typeof(List<>).MakeGenericType(elementType) : listType, true);

    private static Type GetElementType(Type type)
    {
        if (type == typeof(string) || type.IsArray)
        {
            return null;
        }

        // Only IList<T> is recognized; a target typed ICollection<T> or IEnumerable<T> gets no
        // element type.
        var collectionType = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IList<>)
            ? type
            : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IList<>));
        return collectionType?.GetGenericArguments()[0];
    }
}
