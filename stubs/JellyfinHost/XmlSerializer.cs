// Stand-in for the Jellyfin server's XML serializer, in which the plugin's settings are stored.
using MediaBrowser.Model.Serialization;

namespace JellyfinHost;

public class XmlSerializer : IXmlSerializer
{
    public object? DeserializeFromStream(Type type, Stream stream)
        => new System.Xml.Serialization.XmlSerializer(type).Deserialize(stream);

    public void SerializeToStream(object obj, Stream stream)
        => new System.Xml.Serialization.XmlSerializer(obj.GetType()).Serialize(stream, obj);

    public void SerializeToFile(object obj, string file)
    {
        using var stream = File.Create(file);
        SerializeToStream(obj, stream);
    }

    public object? DeserializeFromFile(Type type, string file)
    {
        using var stream = File.OpenRead(file);
        return DeserializeFromStream(type, stream);
    }

    /// <summary>
    /// Throws here, while Jellyfin's serializer reads the object from the byte buffer.
    /// </summary>
    public object? DeserializeFromBytes(Type type, byte[] buffer) => throw new NotImplementedException();
}
