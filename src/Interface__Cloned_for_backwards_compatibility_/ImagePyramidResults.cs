using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Rendario.PyramidService.Interfaces
{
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
                return (Exception)new BinaryFormatter().Deserialize(stream);
            }
            set
            {
                if (value == null)
                {
                    exceptionData = null;
                    return;
                }
                using var stream = new MemoryStream();
                new BinaryFormatter().Serialize(stream, value);
                exceptionData = stream.ToArray();
            }
        }
    }
}
