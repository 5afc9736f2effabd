using System;

namespace Allabex.Core.Serialization
{
    /// <summary>
    /// Форматы сериализации типов платформы.
    /// </summary>
    public enum SerializationFormat
    {
        Binary,
        Xml,
        Json
    }

    /// <summary>
    /// Формат, в котором сериализуется тип.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class SerializationFormatAttribute : Attribute
    {
        public SerializationFormatAttribute(SerializationFormat format)
        {
            Format = format;
        }

        public SerializationFormat Format { get; }
    }
}
