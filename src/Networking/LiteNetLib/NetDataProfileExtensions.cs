using EFT;
using Newtonsoft.Json;

namespace Dravanix.Core.Networking.LiteNetLib.Utils
{
    /// <summary>
    /// Writes and reads a whole <see cref="Profile"/> as its JSON form.
    /// </summary>
    public static class NetDataProfileExtensions
    {
        public static void PutProfile(this global::LiteNetLib.Utils.NetDataWriter writer, Profile profile)
        {
            writer.Put(JsonConvert.SerializeObject(profile));
        }

        public static Profile GetProfile(this global::LiteNetLib.Utils.NetDataReader reader)
        {
            return JsonConvert.DeserializeObject<Profile>(reader.GetString());
        }
    }
}
