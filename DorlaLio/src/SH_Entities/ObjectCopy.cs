/*
 * Makes a deep copy by serializing the object with BinaryFormatter into a memory stream, rewinding
 * it and deserializing, so every object in the graph must be serializable.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace SH_Entities
{
    /// <summary>
    /// 深拷贝
    /// </summary>
    public static class ObjectCopy
    {
        public static object Copy(object obj)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize(ms, obj);
                ms.Position = 0;
                return bf.Deserialize(ms);
            }
        }
    }
}
