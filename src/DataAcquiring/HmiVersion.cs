using System.IO;
using System.Xml.Serialization;

namespace Fenvovan.LORRERIX.DataAcquiring
{
    /// <summary>
    /// The HMI version, as the HMI's Version.xml holds it.
    /// </summary>
    public class HmiVersion
    {
        public int HmiMajor { get; set; }
        public int HmiMinor { get; set; }

        public static T Deserialize<T>(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }
    }
}
