using System;
using System.Linq;
using System.Reflection;

namespace PME.ActionManager.Utils
{
    /// <summary>
    /// Reads ESD structures from raw bytes: each property marked with ProperyOrder is read in that
    /// order, little-endian, right after the previous one.
    /// </summary>
    public static class EsdByteArrayParsers
    {
        /// <summary>
        /// Position of a property in the byte layout of its structure.
        /// </summary>
        [AttributeUsage(AttributeTargets.Property)]
        public class ProperyOrderAttribute : Attribute
        {
            public int Order { get; }

            public ProperyOrderAttribute(int order)
            {
                Order = order;
            }
        }

        /// <summary>
        /// Bytes added to the read offset before the property is read; a negative value steps back
        /// to overlap bytes already read.
        /// </summary>
        [AttributeUsage(AttributeTargets.Property)]
        public class BeforeOffsetModifierAttribute : Attribute
        {
            public int Modifier { get; }

            public BeforeOffsetModifierAttribute(int modifier)
            {
                Modifier = modifier;
            }
        }

        /// <summary>
        /// Builds T from the start of the bytes. Byte arrays take the length they were created
        /// with; nested structures take their GetByteSize().
        /// </summary>
        public static T ParseClassFromByteArray<T>(byte[] bytes) where T : EsdFileStructures.ByteSized, new()
        {
            return (T)ParseClass(typeof(T), bytes, 0);
        }

        private static object ParseClass(Type type, byte[] bytes, int offset)
        {
            var instance = Activator.CreateInstance(type);
            var properties = type.GetProperties()
                .Where(p => p.GetCustomAttribute<ProperyOrderAttribute>() != null)
                .OrderBy(p => p.GetCustomAttribute<ProperyOrderAttribute>().Order);

            foreach (var property in properties)
            {
                offset += property.GetCustomAttribute<BeforeOffsetModifierAttribute>()?.Modifier ?? 0;

                object value;
                int size;
                var propertyType = property.PropertyType;
                if (propertyType == typeof(byte[]))
                {
                    var array = (byte[])property.GetValue(instance);
                    Array.Copy(bytes, offset, array, 0, array.Length);
                    value = array;
                    size = array.Length;
                }
                else if (typeof(EsdFileStructures.ByteSized).IsAssignableFrom(propertyType))
                {
                    var nested = (EsdFileStructures.ByteSized)ParseClass(propertyType, bytes, offset);
                    value = nested;
                    size = nested.GetByteSize();
                }
                else if (propertyType.IsEnum)
                {
                    var underlyingType = Enum.GetUnderlyingType(propertyType);
                    value = Enum.ToObject(propertyType, ReadValue(underlyingType, bytes, offset, out size));
                }
                else
                {
                    value = ReadValue(propertyType, bytes, offset, out size);
                }

                property.SetValue(instance, value);
                offset += size;
            }

            return instance;
        }

        private static object ReadValue(Type type, byte[] bytes, int offset, out int size)
        {
            if (type == typeof(byte))
            {
                size = 1;
                return bytes[offset];
            }
            if (type == typeof(ushort))
            {
                size = 2;
                return BitConverter.ToUInt16(bytes, offset);
            }
            if (type == typeof(uint))
            {
                size = 4;
                return BitConverter.ToUInt32(bytes, offset);
            }
            if (type == typeof(long))
            {
                size = 8;
                return BitConverter.ToInt64(bytes, offset);
            }
            if (type == typeof(ulong))
            {
                size = 8;
                return BitConverter.ToUInt64(bytes, offset);
            }
            if (type == typeof(Guid))
            {
                size = 16;
                var guidBytes = new byte[16];
                Array.Copy(bytes, offset, guidBytes, 0, 16);
                return new Guid(guidBytes);
            }
            throw new NotSupportedException($"EsdByteArrayParsers => type [{type}] can't be read from a byte array");
        }
    }
}
