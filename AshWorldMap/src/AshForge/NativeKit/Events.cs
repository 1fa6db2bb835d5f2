using System;
using System.Reflection;

namespace AshForge.NativeKit
{
    public static class Events
    {
        /// <summary>
        /// A public property or field of an event payload, read by name. Throws when the payload has
        /// neither, so a caller can tell a missing member from a null value.
        /// </summary>
        public static object Field(object payload, string name)
        {
            var type = payload.GetType();
            var prop = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (prop != null) return prop.GetValue(payload);
            var field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
            if (field != null) return field.GetValue(payload);
            throw new MissingMemberException(type.FullName, name);
        }
    }
}
