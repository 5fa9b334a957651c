using System;
using Newtonsoft.Json;

namespace IxtaVik
{
    public class ObbenixObjectSerializer
    {
        // Indented, so that language files diff cleanly line by line.
        public string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, Formatting.Indented);
        }

        public object Deserialize(string content, Type type)
        {
            return JsonConvert.DeserializeObject(content, type);
        }
    }
}
