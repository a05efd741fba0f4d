namespace HowToFishMon
{
    public static class LobbySettings
    {
        public static bool FromHost { get; private set; }
        public static void HostTick(FishNet.Managing.NetworkManager nm) { }
        public static void OnMessage(MonSettingsMsg m) { }
        public static void Restore() { }
        public static void ResetHostState() { }
        public static void SaveConfig() { if (!FromHost) Plugin.Instance.Config.Save(); }
    }
}
