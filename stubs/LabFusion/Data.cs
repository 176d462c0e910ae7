// Stand-in for LabFusion's lobby data (LabFusion.Data) and the namespaces the mod imports.
using System;

namespace LabFusion.Data
{
    public class PlayerInfo
    {
        public string PlatformID { get; set; } = "";
        public string Username { get; set; } = "";
        public string Nickname { get; set; } = "";
    }

    public class PlayerList
    {
        public PlayerInfo[] Players { get; set; } = Array.Empty<PlayerInfo>();
    }

    public class LobbyInfo
    {
        public string LobbyID { get; set; } = "";
        public string LobbyCode { get; set; } = "";
        public string LobbyHostID { get; set; } = "";
        public string LobbyHostName { get; set; } = "";
        public string LobbyName { get; set; } = "";
        public string LevelTitle { get; set; } = "";
        public string GamemodeTitle { get; set; } = "";
        public Version LobbyVersion { get; set; }
        public int PlayerCount { get; set; }
        public int MaxPlayers { get; set; }
        public bool VoiceChat { get; set; }
        public bool Mortality { get; set; }
        public bool FriendlyFire { get; set; }
        public bool NameTags { get; set; }
        public PlayerList PlayerList { get; set; } = new();
    }
}

namespace LabFusion.Utilities
{
    /// <summary>Gives the namespace the mod imports a home; nothing of it is called.</summary>
    public static class FusionUtilitiesNamespace { }
}

namespace LabFusion.Voice
{
    /// <summary>Gives the namespace the mod imports a home; Fusion's voice chat is not stood in.</summary>
    public static class FusionVoiceNamespace { }
}
