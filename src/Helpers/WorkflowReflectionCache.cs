/*
 * Reads and writes public instance properties of any object by name. It uses a process-wide cache
 * of each runtime type's properties, where name matching ignores case. The read methods return
 * null or default for a missing property, while Require and Set throw. Values are converted with
 * Convert.ChangeType, and a Nullable target is unwrapped to its underlying type first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace HIS.Workflow.Helpers
{
    public static class WorkflowReflectionCache
    {
        /// <summary>
        /// Filled lazily per type; GetOrAdd may run the factory more than once under contention,
        /// but only one dictionary per type is kept.
        /// </summary>
        private static readonly
            ConcurrentDictionary<Type, Dictionary<string, PropertyInfo>>
            _cache = new();

        /// <summary>
        /// A type with two public properties whose names differ only in case makes ToDictionary
        /// throw when that type is first cached.
        /// </summary>
        private static Dictionary<string, PropertyInfo> GetProperties(Type type) =>
            _cache.GetOrAdd(type, t =>
                t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                 .ToDictionary(
                     p => p.Name,
                     p => p,
                     StringComparer.OrdinalIgnoreCase));

        public static object? Get(object entity, string propertyName)
        {
            ArgumentNullException.ThrowIfNull(entity);

            // A missing property returns null, which callers cannot tell apart from a property
            // that holds null.
            if (!GetProperties(entity.GetType()).TryGetValue(propertyName, out var p))
                return null;

            return p.GetValue(entity);
        }

        public static T? Get<T>(object entity, string propertyName)
        {
            var val = Get(entity, propertyName);
            if (val == null || val == DBNull.Value)
                return default;

            var targetType = typeof(T);
            // Convert.ChangeType cannot target Nullable<T>, so the underlying type is used; asking
            // for int? from a stored long 7 converts it to int 7, which the cast then accepts.
            if (targetType.IsGenericType &&
                targetType.GetGenericTypeDefinition() == typeof(Nullable<>))
                targetType = Nullable.GetUnderlyingType(targetType)!;

            return (T)Convert.ChangeType(val, targetType);
        }

        public static T Require<T>(object entity, string propertyName)
        {
            var val = Get(entity, propertyName);

            // Unlike Get<T>, both a missing property and a null value throw here.
            if (val == null || val == DBNull.Value)
                throw new InvalidOperationException(
                    $"Property '{propertyName}' not found or null on '{entity.GetType().Name}'.");

            var targetType = typeof(T);
            if (targetType.IsGenericType &&
                targetType.GetGenericTypeDefinition() == typeof(Nullable<>))
                targetType = Nullable.GetUnderlyingType(targetType)!;

            return (T)Convert.ChangeType(val, targetType);
        }

        public static void Set(object entity, string propertyName, object? value)
        {
            ArgumentNullException.ThrowIfNull(entity);

            if (!GetProperties(entity.GetType()).TryGetValue(propertyName, out var p))
                throw new InvalidOperationException(
                    $"Property '{propertyName}' not found on '{entity.GetType().Name}'.");

            if (!p.CanWrite)
                throw new InvalidOperationException(
                    $"Property '{propertyName}' is read-only on '{entity.GetType().Name}'.");

            // Null is passed straight through; on a non-nullable value-type property SetValue
            // stores the type's default.
            if (value == null)
            {
                p.SetValue(entity, null);
                return;
            }

            var targetType = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;

            // Conversion runs only when the value is not already assignable: an int 7 written to a
            // long? property becomes long 7, while a matching type is stored as is.
            if (!targetType.IsAssignableFrom(value.GetType()))
                value = Convert.ChangeType(value, targetType);

            p.SetValue(entity, value);
        }

        /// <summary>
        /// Inspects the compile-time T, while the overload below uses the object's runtime type,
        /// which may be a derived type with more properties.
        /// </summary>
        public static bool HasProperty<T>(string propertyName) =>
            GetProperties(typeof(T)).ContainsKey(propertyName);

        public static bool HasProperty(object entity, string propertyName)
        {
            ArgumentNullException.ThrowIfNull(entity);
            return GetProperties(entity.GetType()).ContainsKey(propertyName);
        }
    }
}
