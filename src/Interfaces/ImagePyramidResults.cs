using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Rendario.PyramidService.Interfaces
{
    /// <summary>
    /// Outcome of one operation; a null Exception means it succeeded.
    /// </summary>
    [DataContract]
    public class ImagePyramidResults
    {
        // The exception travels in its binary serialization: a data contract refuses an exception type it does not know.
        [DataMember]
        private byte[]? exceptionData;

        public Exception? Exception
        {
            get
            {
                if (exceptionData == null)
                    return null;
                using var stream = new MemoryStream(exceptionData);
                // The binder alone restricts which types deserialization may create.
                return (Exception)new BinaryFormatter { Binder = new ExceptionBinder() }.Deserialize(stream);
            }
            set
            {
                if (value == null)
                {
                    exceptionData = null;
                    return;
                }
                using var stream = new MemoryStream();
                // Throws if the exception graph holds a type not marked serializable.
                new BinaryFormatter().Serialize(stream, value);
                exceptionData = stream.ToArray();
            }
        }

        // The bytes come from the peer, so only exception types, and the dictionary of their Data, are read back.
        private sealed class ExceptionBinder : SerializationBinder
        {
            /// <summary>
            /// The concrete type behind Exception.Data, taken from a fresh exception rather than
            /// named.
            /// </summary>
            private static readonly Type dataType = new Exception().Data.GetType();

            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = Type.GetType(typeName + ", " + assemblyName);
                // Accepted: the Data dictionary type, types nested in it, and any Exception
                // subclass; an unresolvable type fails too.
                if (type == null || type != dataType && type.DeclaringType != dataType && !typeof(Exception).IsAssignableFrom(type))
                    throw new SerializationException("Not an exception type: " + typeName);
                return type;
            }
        }
    }
}
