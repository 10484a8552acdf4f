/*
 * Declares two field-only record classes with no methods; most fields start as empty strings or
 * empty arrays, so they are non-null unless reassigned.
 */
namespace KhoChrome {
    internal sealed class LiveDevice {
        public string Name = "";
        public string ClassGuid = "";
        public string[] HardwareIds = new string[0];
        public string[] CompatibleIds = new string[0];
    }

    internal sealed class DeviceInfo {
        /// <summary>
        /// Unlike every other field here, Name and MatchId have no initializer and stay null until
        /// set.
        /// </summary>
        public string Name;
        public string MatchId;
        public string InstanceId = "";
        public string ClassGuid = "";
        public string[] HardwareIds = new string[0];
        public string[] CompatibleIds = new string[0];
    }
}
