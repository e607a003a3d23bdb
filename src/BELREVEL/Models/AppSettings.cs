/*
 * Holds the per-user client settings as a data contract, with defaults set differently for new
 * objects and for deserialization so that a file missing SchemaVersion reads as version 0.
 */
using System.Runtime.Serialization;

namespace BELREVEL.Models
{
    [DataContract]
    public sealed class AppSettings
    {
        public AppSettings()
        {
            MinimizeToTrayOnClose = true;
            SchemaVersion = 2;
        }

        [DataMember] public bool MinimizeToTrayOnClose { get; set; }
        [DataMember] public string DeviceId { get; set; }
        [DataMember] public string ProtectedAccessToken { get; set; }
        [DataMember] public int SchemaVersion { get; set; }

        /// <summary>
        /// Data contract deserialization skips the constructor, so defaults are set here before
        /// members are read; a missing SchemaVersion stays 0, which JsonSettingsStore.Load then
        /// migrates.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            MinimizeToTrayOnClose = true;
            SchemaVersion = 0;
        }
    }
}
