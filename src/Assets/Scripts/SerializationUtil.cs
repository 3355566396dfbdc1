/*
 * Converts any object to UTF-8 JSON bytes with Json.NET and back, and stores or reads those bytes
 * in a file whose path is dirName followed directly by fileName.
 */
using System.IO;
using System.Text;
using Newtonsoft.Json;

public static class SerializationUtil
{
    //Note: dirName should end with System.IO.Path.DirectorySeparatorChar
    public static void serializeObjectToFile(object obj, string fileName, string dirName)
    {
        File.WriteAllBytes(dirName + fileName, toByteArray(obj));
    }

    public static T deserializeObjectFromFile<T>(string fileName, string dirName)
    {
        return createFromByteArray<T>(File.ReadAllBytes(dirName + fileName));
    }

    public static byte[] toByteArray(object obj)
    {
        return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj));
    }

    public static T createFromByteArray<T>(byte[] data)
    {
        return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data));
    }
}
